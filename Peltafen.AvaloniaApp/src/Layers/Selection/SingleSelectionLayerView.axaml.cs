/*
 * Draws outline rectangles around a map layer's selected chunk and selected region. The view
 * redraws whenever either selection changes or the viewport moves. Render maps each non-null
 * selection to block coordinates through the layer's world metrics, then into view space, and
 * strokes it twice to give a black line with a translucent white halo.
 */
using Avalonia.Data;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Primitives;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public class SingleSelectionLayerView : RenderLayerView
{
    private readonly Pen _innerPen;
    private readonly Pen _outerPen;

    public SingleSelectionLayerView(IMap map, SingleSelectionLayer layer) : base(map, layer)
    {
        _innerPen = new Pen(Colors.Black.ToUInt32(), 4.0);
        // Color(144, 255, 255, 255) is white at alpha 144 of 255, so the halo is partly
        // see-through.
        _outerPen = new Pen(new Color(144, 255, 255, 255).ToUInt32(), 8.0);
        this.WhenAnyValue(
                x => x.SingleSelectionLayer.SelectedChunk,
                x => x.SingleSelectionLayer.SelectedRegion)
            .SubscribePrimitives(_ => InvalidateVisual())
            .DisposeWith(Disposables);
        // The view takes no pointer hits, so input falls through to the layers below.
        IsHitTestVisible = false;
    }

    public SingleSelectionLayer SingleSelectionLayer => (SingleSelectionLayer)Layer;

    public override void ViewportChanged()
    {
        base.ViewportChanged();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (Map == null)
        {
            return;
        }

        var chunk = SingleSelectionLayer.SelectedChunk;
        var region = SingleSelectionLayer.SelectedRegion;
        // A chunk and a region can both be selected, and each gets its own outline.
        if (chunk != null)
        {
            RenderSelectionRectangle(context, chunk.Value.ToBlockRect(SingleSelectionLayer.WorldMetrics));
        }
        if (region != null)
        {
            RenderSelectionRectangle(context, region.Value.ToBlockRect(SingleSelectionLayer.WorldMetrics));
        }
    }

    private void RenderSelectionRectangle(DrawingContext context, BlockRect blockRect)
    {
        var rect = Layer.MapViewport.BlockToView(blockRect);
        // Strokes are centred on the rectangle edge. The 4-wide black stroke at +2 spans 0 to 4
        // outside the rectangle, and the 8-wide halo at +8 spans 4 to 12, so the two lines touch
        // without overlapping.
        context.DrawRectangle(_innerPen, rect.Inflate(2.0));
        context.DrawRectangle(_outerPen, rect.Inflate(8.0));
    }
}
