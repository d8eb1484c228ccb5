using Avalonia.Controls;
using Avalonia.LogicalTree;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

/// <summary>A layer view that draws itself in <see cref="Visual.Render"/>; redrawn when the viewport changes.</summary>
public abstract class RenderLayerView : Control
{
    protected readonly MultipleDisposable Disposables = new();

    protected RenderLayerView(IMap map, ILayer layer)
    {
        Map = map;
        Layer = layer;
        LayerViews.Follow(this, layer, ViewportChanged, Disposables);
    }

    public IMap Map { get; }

    public ILayer Layer { get; }

    public IMapControl? MapView => this.FindLogicalAncestorOfType<IMapControl>();

    public virtual void ViewportChanged()
    {
        InvalidateVisual();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        Disposables.Dispose();
    }
}

/// <summary>A layer view that holds controls; arranged anew when the viewport changes.</summary>
public abstract class PanelLayerView : Panel
{
    protected readonly MultipleDisposable Disposables = new();

    protected PanelLayerView(IMap map, ILayer layer)
    {
        Map = map;
        Layer = layer;
        LayerViews.Follow(this, layer, ViewportChanged, Disposables);
    }

    public IMap Map { get; }

    public ILayer Layer { get; }

    public IMapControl? MapView => this.FindLogicalAncestorOfType<IMapControl>();

    public virtual void ViewportChanged()
    {
        InvalidateArrange();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        Disposables.Dispose();
    }
}

internal static class LayerViews
{
    /// <summary>Shows the view while its layer is actually visible and calls back on each later viewport change.</summary>
    public static void Follow(Control view, ILayer layer, Action viewportChanged, MultipleDisposable disposables)
    {
        layer.WhenAnyValue(x => x.IsActuallyVisible)
            .SubscribePrimitives(v => view.IsVisible = v)
            .DisposeWith(disposables);
        layer.WhenAnyValue(x => x.MapViewport)
            .Skip(1)
            .SubscribePrimitives(_ => viewportChanged())
            .DisposeWith(disposables);
    }
}
