/*
 * Paints the isometric layer's visible tiles, as an image each, at the view rectangles the layer
 * computes, converted from device pixels to the control's units.
 */
using Avalonia;
using Avalonia.Media;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

/// <summary>Draws the isometric tiles where the projection puts them around the map's location.</summary>
public class IsoImageTileLayerView : RenderLayerView
{
    /// <summary>
    /// The view redraws whenever the layer's content changes.
    /// </summary>
    public IsoImageTileLayerView(IMap map, IsoImageTileLayer layer) : base(map, layer)
    {
        // Pointer input passes through to the map beneath.
        IsHitTestVisible = false;
        layer.ContentChanged += (_, _) => InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var layer = (IsoImageTileLayer)Layer;
        // Draws nothing until the layer has a map and a viewport.
        if (layer.Map == null || layer.MapViewport is not { } viewport)
            return;
        foreach (var tileRef in layer.GetVisibleTiles(false))
        {
            var tile = tileRef.Item;
            // Skips tiles that are not yet rendered or that belong to another zoom level.
            if (tile.Image is not { } image || tile.ZoomLevel != layer.Map.ZoomLevel)
                continue;
            var rect = layer.GetTileViewRect(tile);
            var d = viewport.DpiScale;
            // Divides by the DPI scale: with DpiScale 2, a 256-pixel tile is drawn 128 units wide.
            context.DrawImage(image, new Rect(rect.X / d, rect.Y / d, rect.Width / d, rect.Height / d));
        }
    }
}
