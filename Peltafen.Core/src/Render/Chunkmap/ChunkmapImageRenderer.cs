/*
 * Paints coverage overlays into a pixel buffer supplied by the caller. One method shades the area
 * of each world region; the other fills a rectangle for each chunk that a region reports as
 * present. Both convert world block areas to buffer pixels by subtracting the requested area's
 * top-left and scaling by the zoom level. They then write rows at (y * destWidth) + x, shifted by
 * destX and destY. Both stop at their next check once the token is cancelled, which leaves the
 * buffer partly drawn.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Render.Chunkmap;

public class ChunkmapImageRenderer
{
    /// <summary>
    /// Used only by RenderChunkmapImage. The default is black at alpha 32 of 255 and is not
    /// premultiplied.
    /// </summary>
    public Bgra32 Color { get; set; } = new Bgra32(r: 0, g: 0, b: 0, a: 32);

    private WorldMetrics _worldMetrics;

    public ChunkmapImageRenderer(WorldMetrics worldMetrics)
    {
        _worldMetrics = worldMetrics;
    }

    public async Task RenderRegionmapImage(IWorldDimension dimension, BlockRect blockRect, int zoomLevel, Memory<Bgra32> destPixels, int destWidth, int destX, int destY, bool isDark, CancellationToken ctsToken)
    {
        const int workUnitAtOrAbove = 16;
        // A light fill is used on dark backgrounds and a dark fill otherwise. The colors are
        // premultiplied, so white at alpha 192 becomes (192, 192, 192, 192).
        Bgra32 fillColor = isDark ? new Bgra32(r: 255, g: 255, b: 255, a: 192).PreMul() : new Bgra32(r: 0, g: 0, b: 0, a: 192).PreMul();
        Bgra32 bleedColor = isDark ? new Bgra32(r: 255, g: 255, b: 255, a: 64).PreMul() : new Bgra32(r: 0, g: 0, b: 0, a: 64).PreMul();
        RegionRect regionRect = blockRect.ToRegionRect(_worldMetrics);
        var worldRegionEnumerator = dimension.Regions.GetRegions(regionRect);

        foreach (var regionPoint in worldRegionEnumerator)
        {
            if (ctsToken.IsCancellationRequested)
            {
                return;
            }

            var regionBounds = regionPoint.ToBlockRect(_worldMetrics);
            BlockRect overlap = BlockRect.Intersect(regionBounds, blockRect);
            BlockRect drawRect = overlap.Translate(-1 * blockRect.Left, -1 * blockRect.Top).ScaleBy(zoomLevel);
            // Keeps each side at least one pixel long, so a region that scales below one pixel
            // stays visible.
            drawRect = new BlockRect(drawRect.X, drawRect.Z, Math.Max(1, drawRect.Width), Math.Max(1, drawRect.Height));

            // A narrow region gets a block of at least 16 pixels of bleed color, with its origin
            // snapped down to a multiple of 16. For example, X 37 with width 3 gives a bleed area
            // from 32 to 48. Only pixels with alpha 0 are painted, so earlier fills are kept.
            if (drawRect.Width < workUnitAtOrAbove)
            {
                BlockRect drawRectBleedRect = new BlockRect(
                      drawRect.X / workUnitAtOrAbove * workUnitAtOrAbove,
                      drawRect.Z / workUnitAtOrAbove * workUnitAtOrAbove,
                      Math.Max(workUnitAtOrAbove, drawRect.Width),
                      Math.Max(workUnitAtOrAbove, drawRect.Height));

                for (int y = destY + drawRectBleedRect.Top; y < destY + drawRectBleedRect.Bottom; y++)
                {
                    for (int x = destX + drawRectBleedRect.Left; x < destX + drawRectBleedRect.Right; x++)
                    {
                        var offset = (y * destWidth) + x;

                        if (destPixels.Span[offset].A == 0)
                        {
                            destPixels.Span[offset] = bleedColor;
                        }
                    }
                }
            }
            else
            {
                // From this point fillColor holds the lighter bleed color for this region and for
                // every later region in the loop.
                fillColor = bleedColor;
            }

            for (int y = destY + drawRect.Top; y < destY + drawRect.Bottom; y++)
            {
                destPixels.Span.Slice(((y * destWidth) + destX) + drawRect.Left, drawRect.Width).Fill(fillColor);
            }
        }
    }

    public async Task RenderChunkmapImage(IWorldDimension dimension, BlockRect blockRect, int zoomLevel, Memory<Bgra32> destPixels, int destWidth, int destX, int destY, CancellationToken ctsToken)
    {
        ChunkRect chunkRect = blockRect.ToChunkRect(_worldMetrics);
        var worldRegionEnumerator = dimension.Regions.GetRegions(chunkRect.ToRegionRect(_worldMetrics));

        foreach (var regionPoint in worldRegionEnumerator)
        {
            if (ctsToken.IsCancellationRequested)
            {
                return;
            }

            // Regions that the source returns as null are skipped.
            var region = await dimension.Regions.GetRegion(regionPoint, ctsToken).ConfigureAwait(false);

            if (region == null)
            {
                continue;
            }

            ChunkRect regionChunkRect = region.Location.ToChunkRect(_worldMetrics);
            var chunkRectOverlap = regionChunkRect.Intersect(chunkRect);
            int z = chunkRectOverlap.Z;

            while (z < chunkRectOverlap.Bottom)
            {
                // Holds one flag per chunk column in the overlap, read from the region before the
                // row is drawn.
                Span<byte> span = new byte[chunkRectOverlap.Width];

                for (int i = 0; i < span.Length; i++) span[i] = region.HasChunk(new ChunkPoint(chunkRectOverlap.X + i, z)) ? (byte)1 : (byte)0;

                for (int partOfChunkRow = 0; partOfChunkRow < chunkRectOverlap.Width; ++partOfChunkRow)
                {
                    if (ctsToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var hasChunk = span[partOfChunkRow];

                    if (hasChunk == 0)
                    {
                        continue;
                    }

                    var chunkX = chunkRectOverlap.X + partOfChunkRow;
                    // Each present chunk is drawn as its full block area, made relative to
                    // blockRect, scaled, and then filled row by row with Color.
                    BlockRect drawBlockRect = new ChunkRect(chunkX, z, 1, 1).ToBlockRect(_worldMetrics);
                    drawBlockRect = drawBlockRect.Translate(-blockRect.Left, -blockRect.Top);
                    drawBlockRect = drawBlockRect.ScaleBy(zoomLevel);

                    for (int y = destY + drawBlockRect.Top; y < destY + drawBlockRect.Bottom; y++)
                    {
                        var editSpan = destPixels.Span.Slice((y * destWidth) + destX + drawBlockRect.Left, drawBlockRect.Width);
                        editSpan.Fill(Color);
                    }
                }

                z += 1;
            }
        }
    }
}
