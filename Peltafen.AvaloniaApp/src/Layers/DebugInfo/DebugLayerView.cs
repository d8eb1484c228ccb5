/*
 * Overlays a white crosshair and the map's current content location at the centre of the view, and
 * redraws whenever the viewport changes.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.VisualTree;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaApp.Layers.DebugInfo;

public class DebugLayerView : RenderLayerView
{
    public DebugLayerView(IMap map, DebugLayer layer) : base(map, layer)
    {
        // Pointer input passes through to the layers underneath.
        IsHitTestVisible = false;
    }

    public DebugLayer DebugLayer => (DebugLayer)Layer;

    public override void Render(DrawingContext context)
    {
        if (Map is null)
        {
            return;
        }

        // Crosshair
        var pen = new Pen(Brushes.White, 2);
        var size = Bounds.Size;
        var center = new Point(size.Width / 2, size.Height / 2);
        context.DrawLine(pen, center - new Point(0, 16), center + new Point(0, 16));
        context.DrawLine(pen, center - new Point(16, 0), center + new Point(16, 0));

        // Write location
        var typeFace = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        var location = Map.ContentLocation.Location;
        // Coordinates use two decimals and invariant culture, so the decimal separator is a dot
        // whatever the user's locale. The text sits 16 pixels right of and above the centre.
        var formattedText = new FormattedText($"{location.X:F2}, {location.Y:F2}",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeFace, 16,
            Brushes.White);
        context.DrawText(formattedText, center + new Point(16, -16));
    }

    public override void ViewportChanged()
    {
        base.ViewportChanged();
        // Without invalidation the location text would keep showing the previous position.
        InvalidateVisual();
    }
}
