/*
 * Draws the world border as stacked rectangle outlines over the map and redraws whenever the
 * viewport moves. It reads the border from the world's properties and maps it to view coordinates.
 * It pulls edges lying far outside the view back near it, then strokes an inner solid line with a
 * translucent band and dashes outside it.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.AvaloniaApp.Layers.WorldBorder;

public class WorldBorderLayerView : RenderLayerView
{
    public WorldBorderLayerView(IMap map, WorldBorderLayer layer) : base(map, layer)
    {
        // Pointer input passes through to the layers beneath.
        IsHitTestVisible = false;
    }

    public WorldBorderLayer WorldBorderLayer => (WorldBorderLayer)Layer;

    public override void Render(DrawingContext context)
    {
        if (Map == null) return;
        var borderBlockRect = WorldBorderLayer.World.Properties.WorldBorderBlockRect;
        // Worlds without a border draw nothing.
        if (borderBlockRect == null)
            return;
        
        RenderBorderRectangle(context, borderBlockRect.Value);
    }

    public override void ViewportChanged()
    {
        base.ViewportChanged();
        // The border's view position depends on the viewport, so any change needs a repaint.
        InvalidateVisual();
    }

    /// <summary>
    /// The three pens share one RGB colour and differ in alpha and width.
    /// </summary>
    private readonly Pen _innerPen = new(0xcc2196f3, 4);
    private readonly Pen _outerPen = new(0x442196f3, 8);
    private readonly Pen _outerPenDash = new(0x882196f3, 8, DashStyle.Dash);

    private void RenderBorderRectangle(DrawingContext context, BlockRect blockRect)
    {
        var rect = Layer.MapViewport.BlockToView(blockRect);
        var size = Bounds.Size;

        // Off-view edges move to 64 px outside the view plus the edge's remainder modulo 32, so
        // Left = -1000 becomes -64 + (-8) = -72.
        var clamp = 32 + 32.0;
        rect  = new(new Point(rect.Left < 0 ? -clamp + rect.Left % 32 : rect.Left, rect.Top < 0 ? -clamp+ rect.Top % 32 : rect.Top), 
            new Point(rect.Right > size.Width ? size.Width + clamp + rect.Right % 32 : rect.Right,rect.Bottom > size.Height ? size.Height + clamp + rect.Bottom % 32 : rect.Bottom));

        // Inflating by half the pen width keeps the 4 px stroke fully outside the border rect,
        // from 0 to 4 px out.
        context.DrawRectangle(_innerPen, rect.Inflate(_innerPen.Thickness / 2));
        // The outer band is centred 8 px out, so its 8 px stroke covers 4 to 12 px and starts
        // where the inner line ends.
        context.DrawRectangle(_outerPen, rect.Inflate(_innerPen.Thickness + _outerPen.Thickness / 2));
        context.DrawRectangle(_outerPenDash, rect.Inflate(_innerPen.Thickness + _outerPen.Thickness/ 2));
    }
}
