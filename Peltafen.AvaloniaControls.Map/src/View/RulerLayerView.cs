/*
 * Draws a ruler strip along the top of the map view and redraws it whenever the map's content
 * viewport changes. The strip is red across the full width, with a yellow block whose width
 * doubles with each zoom level.
 */
using System;
using Avalonia;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Primitives;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

public class RulerLayerView : RenderLayerView
{
    public double RulerHeight { get; set; } = 16;

    public RulerLayerView(IMap map, RulerLayer layer) : base(map, layer)
    {
        // Disposing the view's Disposables ends this subscription and the redraws it triggers.
        this.WhenAnyValue(x => x.Map.ContentViewport)
            .SubscribePrimitives(x =>
            {
                this.InvalidateVisual();
            })
            .DisposeWith(Disposables);
    }

    public RulerLayer RulerLayer => (RulerLayer)Layer;

    public override void Render(DrawingContext drawingContext)
    {
        base.Render(drawingContext);
        RenderHorizontalRuler(drawingContext, 0);
    }

    private void RenderHorizontalRuler(DrawingContext drawingContext, int y)
    {
        var layoutScaling = this.GetLayoutScaling();
        drawingContext.FillRectangle(
            Brushes.Red,
            new Rect(0, y, Bounds.Width, y + RulerHeight));
        // For example, zoom 3 at layout scaling 2 gives 2^3 / 2 * 16 = 64 units.
        var perBlock = Math.Pow(2, Map.ContentLocation.ZoomLevel) / layoutScaling * 16;
        drawingContext.FillRectangle(Brushes.Yellow, new Rect(0, y, perBlock, y + RulerHeight));
    }
}
