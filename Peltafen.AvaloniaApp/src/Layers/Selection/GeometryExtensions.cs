/*
 * Extension helpers for the selection layer. They snap a block rectangle to the nearest chunk or
 * region grid lines, and they map an Avalonia rect through a matrix by transforming only its two
 * corners.
 */
using Avalonia;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public static class GeometryExtensions
{
    /// <summary>
    /// Each edge is divided by BlocksPerChunk and rounded on its own, so an edge moves to its
    /// nearest boundary rather than outward. With 16 blocks per chunk, Left 23 gives 1.44 and
    /// becomes 1; Right 40 gives 2.5, which Math.Round takes to the even value 2.
    /// </summary>
    public static ChunkRect ToNearestChunkRect(this BlockRect blockRect, WorldMetrics worldMetrics)
    {
        return ChunkRect.FromLtrb(
            (int)Math.Round(blockRect.Left / (double)worldMetrics.BlocksPerChunk),
            (int)Math.Round(blockRect.Top / (double)worldMetrics.BlocksPerChunk),
            (int)Math.Round(blockRect.Right / (double)worldMetrics.BlocksPerChunk),
            (int)Math.Round(blockRect.Bottom / (double)worldMetrics.BlocksPerChunk)
        );
    }

    public static RegionRect ToNearestRegionRect(this BlockRect blockRect, WorldMetrics worldMetrics)
    {
        return RegionRect.FromLtrb(
            (int)Math.Round(blockRect.Left / (double)worldMetrics.BlocksPerRegion),
            (int)Math.Round(blockRect.Top / (double)worldMetrics.BlocksPerRegion),
            (int)Math.Round(blockRect.Right / (double)worldMetrics.BlocksPerRegion),
            (int)Math.Round(blockRect.Bottom / (double)worldMetrics.BlocksPerRegion)
        );
    }

    public static Rect Transform(this Matrix matrix, Rect rect)
    {
        return new Rect(matrix.Transform(rect.TopLeft), matrix.Transform(rect.BottomRight));
    }
}
