/*
 * Draws a filled square marker in each chunk of the visible area that has a large enough 64-bit
 * value. The area is the overlap of this visualization's chunk rectangle and the renderer's block
 * rectangle, converted to chunks. The marker's size grows with the chunk's value between the
 * configured smallest and largest sizes. Data sources that do not provide 64-bit chunk values are
 * ignored.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public class ChunkRectVisualization<TPixel> : IHighlightChunkVisualization<TPixel>
    where TPixel : unmanaged, IPixel<TPixel>
{
    private readonly WorldMetrics _worldMetrics;

    public ChunkRectVisualization(ChunkRect chunkRect, ChunkRectVisualizationSettings settings,
        WorldMetrics worldMetrics)
    {
        ChunkRect = chunkRect;
        Settings = settings;
        _worldMetrics = worldMetrics;
    }

    public void Draw(IHighlightChunkDataSource dataSource, TerrainRendererState<TPixel> rendererState)
    {
        if (dataSource is not IHighlightChunkInt64DataSource rectDataSource)
        {
            return;
        }

        var minv = Settings.SmallestMarkerValue;
        var maxv = Settings.LargestMarkerValue;

        // If LargestMarkerValue is below SmallestMarkerValue, the Max makes the range 1, so every
        // qualifying value maps to the smallest size.
        var rangeValues = Math.Max(minv, maxv) - minv + 1;
        // Marker sizes are forced into 2..16, and the largest size is never below the smallest.
        var sizeMin = int.Clamp(Settings.SmallestMarkerSize, 2, 16);
        var sizeMax = int.Clamp(Settings.LargestMarkerSize, sizeMin, 16);
        var sizeValues = (sizeMax - sizeMin) + 1;

        var rect = ChunkRect.Intersect(rendererState.BlockRect.ToChunkRect(_worldMetrics), ChunkRect);
        var color = Settings.Color.ToPixel<Rgba32>();
        // Opacity is a percentage. For example, 50 gives 127.5, which the byte cast truncates to
        // 127; values outside 0..100 are clamped.
        color.A = (byte)Math.Clamp((Settings.Opacity / 100.0) * 255.0, 0.0, 255.0);

        for (var cy = rect.Top; cy < rect.Bottom; cy++)
        {
            for (var cx = rect.Left; cx < rect.Right; cx++)
            {
                ChunkPoint point = new(cx, cy);

                var v = rectDataSource.GetValue(point);
                // Values below the minimum draw nothing, and values above the maximum are clamped
                // to the top of the range.
                if (v < minv)
                {
                    continue;
                }

                v -= minv;
                v = long.Clamp(v, 0, rangeValues - 1);
                // The size comes out as a half-width. For example, with values 1..10 and sizes
                // 6..16 (11 steps), v=10 becomes 9, and 9/10*11+6=15.9, which truncates to 15 and
                // halves to 7, giving a 14-block square. Because v/rangeValues stays below 1, the
                // top size is never quite reached.
                var size = (int)(((double)v / rangeValues) * sizeValues + sizeMin) / 2;

                var blockRect = point.ToBlockRect(_worldMetrics);
                // The square is centred on the block 8 blocks right of and below the chunk's
                // top-left block, with a side of size*2.
                BlockRect finalRect = new(blockRect.Left + 8 - size, blockRect.Top + 8 - size, size * 2, size * 2);

                rendererState.FillRect(finalRect, color);
            }
        }
    }

    public ChunkRectVisualizationSettings Settings { get; }

    public ChunkRect ChunkRect { get; }
}
