using System.ComponentModel;
using Avalonia;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaControls.Map.Model;

public interface ILayer : INotifyPropertyChanged, IAsyncDisposable
{
    string Id { get; }
    IMap? Map { get; set; }
    bool IsVisible { get; set; }
    bool IsActuallyVisible { get; }
    int? MinZoomLevel { get; }
    int? MaxZoomLevel { get; }
    Rect ContentBounds { get; }
    MapViewport? MapViewport { get; set; }
}

public interface IIsometricLayer : ILayer
{
}

/// <summary>A layer of a map; visible when <see cref="IsVisible"/> and the map's zoom level is within Min/MaxZoomLevel.</summary>
public abstract partial class Layer : ReactiveObject, ILayer
{
    private readonly MultipleDisposable _layerDisposables = new();
    private int? _zoomLevel;

    protected Layer(string id)
    {
        Id = id;
        IsVisible = true;
        Signal.Switch(this.WhenAnyValue(x => x.Map)
                .Select(m => m == null ? Signal.Return<int?>(null) : m.WhenAnyValue(x => x.ContentLocation).Select(c => (int?)c.ZoomLevel)))
            .SubscribePrimitives(z =>
            {
                _zoomLevel = z;
                UpdateIsActuallyVisible();
            })
            .DisposeWith(_layerDisposables);
        Signal.Switch(this.WhenAnyValue(x => x.Map)
                .Select(m => m == null ? Signal.Return<MapViewport?>(null) : m.WhenAnyValue(x => x.MapViewport)))
            .SubscribePrimitives(v => MapViewport = v)
            .DisposeWith(_layerDisposables);
        this.WhenAnyValue(x => x.IsVisible, x => x.MinZoomLevel, x => x.MaxZoomLevel)
            .SubscribePrimitives(_ => UpdateIsActuallyVisible())
            .DisposeWith(_layerDisposables);
    }

    public string Id { get; }

    [Reactive] public partial IMap? Map { get; set; }

    [Reactive] public partial bool IsVisible { get; set; }

    [Reactive] public partial bool IsActuallyVisible { get; private set; }

    [Reactive] public partial int? MinZoomLevel { get; set; }

    [Reactive] public partial int? MaxZoomLevel { get; set; }

    [Reactive] public partial Rect ContentBounds { get; protected set; }

    [Reactive] public partial MapViewport? MapViewport { get; set; }

    private void UpdateIsActuallyVisible()
    {
        IsActuallyVisible = IsVisible && _zoomLevel is { } z &&
                            z >= (MinZoomLevel ?? int.MinValue) && z <= (MaxZoomLevel ?? int.MaxValue);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    protected virtual ValueTask DisposeAsyncCore()
    {
        _layerDisposables.Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed class ChangedTiles(List<Common.IRef<ITile>> tilesCreated, List<Common.IRef<ITile>> tilesDropped)
{
    public List<Common.IRef<ITile>> TilesCreated { get; } = tilesCreated;
    public List<Common.IRef<ITile>> TilesDropped { get; } = tilesDropped;
}
