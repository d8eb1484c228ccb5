// Stand-in for Caliburn.Micro's Screen: display name, parent and the initialize/activate/deactivate/close life cycle.
using ReactiveUI;

namespace Caliburn.Micro;

public class Screen : ViewAware
{
    private string _displayName;
    private object? _parent;
    private bool _isActive;
    private bool _isInitialized;

    public Screen() => _displayName = GetType().FullName!;

    public virtual string DisplayName
    {
        get => _displayName;
        set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public object? Parent
    {
        get => _parent;
        set => this.RaiseAndSetIfChanged(ref _parent, value);
    }

    public bool IsActive
    {
        get => _isActive;
        private set => this.RaiseAndSetIfChanged(ref _isActive, value);
    }

    public async Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        if (IsActive)
            return;
        if (!_isInitialized)
        {
            _isInitialized = true;
            await OnInitializedAsync(cancellationToken);
        }
        IsActive = true;
        await OnActivatedAsync(cancellationToken);
    }

    public async Task DeactivateAsync(bool close, CancellationToken cancellationToken = default)
    {
        if (IsActive || (_isInitialized && close))
        {
            await OnDeactivateAsync(close, cancellationToken);
            IsActive = false;
        }
    }

    // Closes through the conducting parent when there is one, else deactivates with close.
    public virtual Task TryCloseAsync(bool? dialogResult = null) =>
        Parent is IConductor conductor ? conductor.CloseItemAsync(this) : DeactivateAsync(true);

    protected virtual Task OnInitializedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task OnActivatedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task OnDeactivateAsync(bool close, CancellationToken cancellationToken) => Task.CompletedTask;
}

internal interface IConductor
{
    Task CloseItemAsync(object item);
}
