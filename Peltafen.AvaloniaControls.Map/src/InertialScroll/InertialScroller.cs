using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;

namespace Peltafen.AvaloniaControls.Map.InertialScroll;

/// <summary>
/// Drags a position with the pointer, keeps it gliding after release with a decaying speed, and animates scrolls to a target.
/// Positions are in view pixels; the position is read and written through the given functions.
/// </summary>
public sealed class InertialScroller : IDisposable
{
    private const double DecaySeconds = 0.25;
    private const double RestSpeed = 20;
    private const double MaxSpeed = 8000;

    private readonly Func<Point> _getPosition;
    private readonly Action<Point> _setPosition;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private bool _dragging;
    private Point _pointerStart;
    private Point _positionStart;
    private Point _lastPointer;
    private TimeSpan _lastPointerTime;
    private Vector _velocity;
    private TimeSpan _lastTick;

    private Point _scrollFrom, _scrollTo;
    private TimeSpan _scrollStart, _scrollDuration;
    private bool _scrollingTo;

    public InertialScroller(Func<Point> getPosition, Action<Point> setPosition)
    {
        _getPosition = getPosition;
        _setPosition = setPosition;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Tick());
    }

    /// <summary>True while the position is dragged, glides or scrolls to a target.</summary>
    public bool IsPanning => _dragging || _timer.IsEnabled;

    public void MouseDown(Point position)
    {
        StopScrolling();
        _dragging = true;
        _pointerStart = _lastPointer = position;
        _positionStart = _getPosition();
        _lastPointerTime = _clock.Elapsed;
    }

    public void OtherMouseDown(Point position)
    {
        StopScrolling();
    }

    public void MouseMove(Point position)
    {
        if (!_dragging)
            return;
        var now = _clock.Elapsed;
        var dt = Math.Max((now - _lastPointerTime).TotalSeconds, 0.001);
        var v = (_lastPointer - position) / dt;
        _velocity = dt > 0.1 ? v : _velocity * 0.5 + v * 0.5;
        _lastPointer = position;
        _lastPointerTime = now;
        _setPosition(_positionStart + (_pointerStart - position));
    }

    public void MouseUp(Point position)
    {
        if (!_dragging)
            return;
        MouseMove(position);
        _dragging = false;
        if ((_clock.Elapsed - _lastPointerTime).TotalSeconds > 0.1)
            _velocity = default;
        var speed = _velocity.Length;
        if (speed > MaxSpeed)
            _velocity *= MaxSpeed / speed;
        if (_velocity.Length > RestSpeed)
            Start();
    }

    public void ScrollTo(Point target, TimeSpan duration)
    {
        StopScrolling();
        _scrollFrom = _getPosition();
        _scrollTo = target;
        _scrollStart = _clock.Elapsed;
        _scrollDuration = duration;
        _scrollingTo = true;
        Start();
    }

    public void StopScrolling()
    {
        _timer.Stop();
        _scrollingTo = false;
        _velocity = default;
    }

    private void Start()
    {
        _lastTick = _clock.Elapsed;
        _timer.Start();
    }

    private void Tick()
    {
        var now = _clock.Elapsed;
        if (_scrollingTo)
        {
            var t = _scrollDuration <= TimeSpan.Zero ? 1 : Math.Min(1, (now - _scrollStart) / _scrollDuration);
            var eased = 1 - Math.Pow(1 - t, 3);
            _setPosition(_scrollFrom + (_scrollTo - _scrollFrom) * eased);
            if (t >= 1)
                StopScrolling();
            return;
        }

        var dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        var decay = Math.Exp(-dt / DecaySeconds);
        // distance covered while the speed decays from v to v*decay
        _setPosition(_getPosition() + _velocity * (DecaySeconds * (1 - decay)));
        _velocity *= decay;
        if (_velocity.Length < RestSpeed)
            StopScrolling();
    }

    public void Dispose()
    {
        StopScrolling();
    }
}
