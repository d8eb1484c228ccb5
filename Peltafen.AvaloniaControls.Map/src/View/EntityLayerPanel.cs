/*
 * Places entity controls on a canvas so each is centred on its map location. Measuring offers
 * every child the full available size. Arranging gets the viewport through the enclosing
 * EntityLayerView, maps each child's content location into view coordinates and centres the child
 * there. ViewportChanged only requests a new arrange pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

public class EntityLayerPanel : Canvas
{
    private MultipleDisposable _disposables = new MultipleDisposable();

    public EntityLayerPanel()
    {
    }

    public void ViewportChanged()
    {
        InvalidateArrange();
    }

    /// <summary>
    /// This is looked up in the logical tree on each access, so it is null until the panel sits
    /// under an EntityLayerView.
    /// </summary>
    public EntityLayerView? LayerView { get => this.FindLogicalAncestorOfType<EntityLayerView>(); }

    

    protected override Size ArrangeOverride(Size finalSize)
    {

        var mapViewport = LayerView?.MapView?.MapViewport;

        if (mapViewport is null)
            return finalSize;

        foreach (var child in Children)
        {
            if (child is null)
                continue;

            if (child.DataContext is not IHaveLocation location)
                continue;

            var childContentCenterLocation = location.ContentLocation;
            var childViewLocation = mapViewport.ContentToView.Transform(childContentCenterLocation);

            // For example, a 20x10 child at view point (100, 50) is placed at (90, 45).
            child.Arrange(new Rect(
                 childViewLocation.X - child.DesiredSize.Width/2,
                 childViewLocation.Y - child.DesiredSize.Height / 2,
                child.DesiredSize.Width,
                child.DesiredSize.Height));
        }

        return finalSize;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
        {
            child.Measure(availableSize);
        }

        return availableSize;
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        _disposables.Dispose();
    }
}
