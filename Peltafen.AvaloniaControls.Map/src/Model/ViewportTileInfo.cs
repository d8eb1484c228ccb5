/*
 * Converts a viewport rectangle into the range of tiles it touches, plus the pixel offset of the
 * first tile.
 */
using Avalonia;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public struct ViewportTileInfo
{
    public Vector Offset;
    public int TileSize;
    public IntRect VisibleTileRect;

    public static ViewportTileInfo FromViewportRect(Rect viewportRect, int tileSize)
    {
        // Right and Bottom subtract 1 before dividing, so an edge on a tile boundary adds no extra
        // column. With tile size 256 and Left 300, Top −10, Right 812, Bottom 502, this gives left
        // 1, top −1, right 4, bottom 2; Right 768 would give right 3.
        var viewportInfo = new ViewportTileInfo
        {
            TileSize = tileSize,
            VisibleTileRect = IntRect.FromLtrb(
                (int)Math.Floor(viewportRect.Left / tileSize),
                (int)Math.Floor(viewportRect.Top / tileSize),
                (int)Math.Floor((viewportRect.Right - 1) / tileSize) + 1,
                (int)Math.Floor((viewportRect.Bottom - 1) / tileSize) + 1)
        };
        // Offset is where the first tile's corner sits relative to the viewport; for the example
        // above it is (−44, −246).
        viewportInfo.Offset = new Vector(
            -(viewportRect.Left - viewportInfo.VisibleTileRect.Left * tileSize),
            -(viewportRect.Top - viewportInfo.VisibleTileRect.Top * tileSize)
        );
        return viewportInfo;
    }
}
