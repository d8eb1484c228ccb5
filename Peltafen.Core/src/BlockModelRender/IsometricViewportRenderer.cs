/*
 * Draws a block world into a pixel viewport through the projection in IsometricRenderParams,
 * counting 16 units per block and placing the anchor block at the viewport centre or at its
 * top-left corner. AffectsViewport tests whether a block box reaches the screen. GetSourceChunks
 * gathers the chunks a render would look at. Render walks Y levels, then Z, then X, in directions
 * chosen from the signs of the view vector W; it fetches each block through spriteFunc and passes
 * its images to DrawBlockImage. The draws share an OccupationMap, an opacity map and a colour
 * cache, so Render can skip blocks whose footprint is already filled and stop once every pixel is
 * opaque.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using MathNet.Spatial.Euclidean;
using Microsoft.Extensions.Primitives;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Allocation;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Core.Render.Terrain;
using Peltafen.Geometry;

namespace Peltafen.Core.BlockModelRender;

public static partial class IsometricViewportRenderer
{
    /// <summary>
    /// Projects all eight corners of the box spanned by the two integer block positions and reports
    /// whether their pixel bounding rectangle overlaps the viewport. The corners are the given
    /// coordinates themselves, not the far edges of the blocks.
    /// </summary>
    public static bool AffectsViewport(
        int viewportWidth, int viewportHeight,
        double anchorBlockX, double anchorBlockY, double anchorBlockZ,
        bool anchorIsCenter,
        int x1, int y1, int z1, int x2, int y2, int z2,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var u = projection.U;
        var v = projection.V;
        var centerX = viewportWidth / 2.0;
        var centerY = viewportHeight / 2.0;
        var anchorRefX = anchorIsCenter ? centerX : 0;
        var anchorRefY = anchorIsCenter ? centerY : 0;
        // Two values per axis give the eight corner combinations visited by the nested loops.
        Span<int> xValues = [x1, x2], yValues = [y1, y2], zValues = [z1, z2];
        double minDestX = double.MaxValue, maxDestX = double.MinValue;
        double minDestY = double.MaxValue, maxDestY = double.MinValue;
        foreach (var xValue in xValues)
        {
            foreach (var yValue in yValues)
            {
                foreach (var zValue in zValues)
                {
                    // Offsets from the anchor are scaled to 16 units per block before being
                    // projected onto U and V.
                    var x = (xValue - anchorBlockX) * 16;
                    var y = (yValue - anchorBlockY) * 16;
                    var z = (zValue - anchorBlockZ) * 16;
                    var projectedX = x * u.X + y * u.Y + z * u.Z;
                    var projectedY = x * v.X + y * v.Y + z * v.Z;
                    var destPixelX = anchorRefX + projectedX * renderParams.Scale;
                    // Screen Y grows downward, so the V component is subtracted; a point above the
                    // anchor gets a smaller pixel row.
                    var destPixelY = anchorRefY - projectedY * renderParams.Scale;
                    minDestX = Math.Min(minDestX, destPixelX);
                    maxDestX = Math.Max(maxDestX, destPixelX);
                    minDestY = Math.Min(minDestY, destPixelY);
                    maxDestY = Math.Max(maxDestY, destPixelY);
                }
            }
        }

        // The overlap test is inclusive at 0 and exclusive at the width and height, so a box that
        // ends exactly on pixel column 0 still counts.
        return maxDestX >= 0 && minDestX < viewportWidth && maxDestY >= 0 && minDestY < viewportHeight;
    }

    /// <summary>
    /// For each Y level from minY to maxY, inverts the projection at the corners of the viewport,
    /// widened by half a block image, to get the X and Z block range that can appear at that
    /// height. It then projects each block in that range and keeps the blocks whose image rectangle
    /// could touch the viewport. Each kept block adds its own chunk and the eight chunks around it.
    /// </summary>
    public static HashSet<ChunkPoint> GetSourceChunks(
        int viewportWidth, int viewportHeight,
        double anchorBlockX, double anchorBlockY, double anchorBlockZ,
        bool anchorIsCenter,
        int minY, int maxY,
        IsometricRenderParams renderParams,
        WorldMetrics metrics)
    {
        var projection = renderParams.Projection;
        var scale = renderParams.Scale;
        var u = projection.U;
        var v = projection.V;

        var destWidth = viewportWidth;
        var destHeight = viewportHeight;
        var centerX = destWidth / 2.0;
        var centerY = destHeight / 2.0;
        var anchorRefX = anchorIsCenter ? centerX : 0;
        var anchorRefY = anchorIsCenter ? centerY : 0;
        // The size of one block image at these parameters gives the margin that widens both the
        // viewport search and the per-block cull.
        var anchorSize = IsometricBlockModelRenderer.CalculateImageSize(renderParams);

        var anchorRadiusX = anchorSize.Width / 2.0;
        var anchorRadiusY = anchorSize.Height / 2.0;

        // (8,8,8) is the centre of block (0,0,0) in 16-unit space. baseU and baseV are its
        // projected offset from the anchor, so block (x,y,z) lands at that base plus 16·(x,y,z)
        // dotted with U and V; the unitDest steps below add this up.
        var blockCenterBlockPos = new Point3D(8, 8, 8);
        var anchorBlockPos = new Point3D(
            anchorBlockX * 16, anchorBlockY * 16, anchorBlockZ * 16);
        var offsetVector = blockCenterBlockPos - anchorBlockPos;
        var baseU = offsetVector.DotProduct(u);
        var baseV = offsetVector.DotProduct(v);

        var visitedChunkPoints = new HashSet<ChunkPoint>();
        // The sentinel matches no real chunk, so the first block always adds its chunks. After
        // that it only skips a block in the same chunk as the one just added, and the set removes
        // any other repeats.
        var lastAddedChunk = new ChunkPoint(int.MinValue, int.MinValue);

        for (var y = minY; y <= maxY; y++)
        {
            double minBlockX = double.MaxValue, maxBlockX = double.MinValue;
            double minBlockZ = double.MaxValue, maxBlockZ = double.MinValue;

            // The viewport's pixel edges, measured from the anchor reference and pushed outward by
            // half a block image so that partly visible blocks are found.
            var destPixelYValues = (double[])[
                -anchorRefY - anchorRadiusY,
                destHeight - anchorRefY + anchorRadiusY];
            // The centre height of this level relative to the anchor in 16-unit space; for example
            // y = 64 with anchorBlockY = 60 gives 4.5·16 = 72.
            var yBiased = (y + 0.5 - anchorBlockY) * 16;

            var destPixelXValues = (double[])[
                -anchorRefX - anchorRadiusX,
                destWidth - anchorRefX + anchorRadiusX];
            foreach (var destPixelXValue in destPixelXValues)
            {
                foreach (var destPixelYValue in destPixelYValues)
                {
                    // Dividing by scale turns pixels back into projection units, and negating Y
                    // undoes the screen flip.
                    var projectedX = destPixelXValue / scale;
                    var projectedY = -destPixelYValue / scale;

                    // The two results are read as X and Z offsets from the anchor in 16-unit space
                    // and are turned into fractional block coordinates below.
                    var (res1, res2) = projection.UnprojectHorizontal(projectedX, projectedY, yBiased);
                    var relX = res1;
                    var relZ = res2;

                    var blockX = anchorBlockX + relX / 16;
                    var blockZ = anchorBlockZ + relZ / 16;

                    var xValue = (double)blockX;
                    var zValue = (double)blockZ;

                    if (xValue < minBlockX) minBlockX = xValue;
                    if (xValue > maxBlockX) maxBlockX = xValue;
                    if (zValue < minBlockZ) minBlockZ = zValue;
                    if (zValue > maxBlockZ) maxBlockZ = zValue;
                }
            }

            // Flooring turns the fractional extremes into an inclusive range of block indices.
            var xMin = (int)Math.Floor(minBlockX);
            var xMax = (int)Math.Floor(maxBlockX);
            var zMin = (int)Math.Floor(minBlockZ);
            var zMax = (int)Math.Floor(maxBlockZ);

            // Pixel movement for one block step along each axis; the second value of each pair is
            // the row change, negated like the Y flip above. With scale 2 and u.X = 0.7, one block
            // along X moves 22.4 pixels across.
            var unitDestX = 16 * u.X * scale;
            var unitDestX2 = -(16 * v.X) * scale;
            var unitDestY = 16 * u.Y * scale;
            var unitDestY2 = -(16 * v.Y) * scale;
            var unitDestZ = 16 * u.Z * scale;
            var unitDestZ2 = -(16 * v.Z) * scale;
            var baseXValue = anchorRefX + baseU * scale;
            var baseYValue = anchorRefY - baseV * scale;

            // The level's Y contribution is the same for the whole X/Z scan, so it is added once
            // here.
            var baseX = baseXValue + y * unitDestY;
            var baseY = baseYValue + y * unitDestY2;

            for (var iZ = zMin; iZ <= zMax; iZ++)
            {
                var addX = baseX + iZ * unitDestZ;
                var addY = baseY + iZ * unitDestZ2;

                for (var iX = xMin; iX <= xMax; iX++)
                {
                    var destPixelX =
                        addX + iX * unitDestX;
                    var destPixelY =
                        addY + iX * unitDestX2;
                    // The rounded pixel centre of the block image.
                    var destPixelXInt = (int)Math.Round(destPixelX);
                    var destPixelYInt = (int)Math.Round(destPixelY);

                    // A block whose centre lies more than half an image outside any viewport edge
                    // cannot contribute, so it is skipped before the chunk lookup.
                    if (destPixelXInt + anchorRadiusX < 0 ||
                        destPixelXInt - anchorRadiusX >= destWidth ||
                        destPixelYInt + anchorRadiusY < 0 ||
                        destPixelYInt - anchorRadiusY >= destHeight)
                        continue;

                    // WorldMetrics decides which chunk a block's X and Z fall in.
                    var chunk = new BlockPoint(iX, iZ).ToChunkPoint(metrics);
                    if (chunk == lastAddedChunk)
                        continue;

                    visitedChunkPoints.Add(chunk);
                    visitedChunkPoints.Add(chunk + new ChunkVector(-1, -1));
                    visitedChunkPoints.Add(chunk + new ChunkVector(-1, 0));
                    visitedChunkPoints.Add(chunk + new ChunkVector(-1, 1));
                    visitedChunkPoints.Add(chunk + new ChunkVector(0, -1));
                    visitedChunkPoints.Add(chunk + new ChunkVector(0, 1));
                    visitedChunkPoints.Add(chunk + new ChunkVector(1, -1));
                    visitedChunkPoints.Add(chunk + new ChunkVector(1, 0));
                    visitedChunkPoints.Add(chunk + new ChunkVector(1, 1));
                    lastAddedChunk = chunk;
                }
            }
        }

        return visitedChunkPoints;
    }

    /// <summary>
    /// Renders the blocks in levels minY..maxY into destSpan and passes the optional hit-test
    /// buffers, the opacity map, the shadow map and the caster on to DrawBlockImage. It throws on
    /// cancellation at the start and again for every Z row. It returns early once the opaque pixel
    /// count reported by DrawBlockImage reaches destWidth·destHeight.
    /// </summary>
    public static void Render<TColor>(
        Span<TColor> destSpan,
        int destWidth,
        int destHeight,
        Memory<short>? hittestBuffer,
        Memory<float>? fineHitTestBuffer,
        Func<int, int, int, BlockToRender> spriteFunc,
        double anchorBlockX, double anchorBlockY, double anchorBlockZ,
        int hittestAnchorBlockX, int hittestAnchorBlockY, int hittestAnchorBlockZ,
        bool anchorIsCenter,
        int minY, int maxY,
        CancellationToken cancellationToken,
        IsometricRenderParams renderParams,
        IsometricViewportRendererOptions options,
        IShadowMap? shadowMap,
        DirectShadowCaster? shadowCaster)
        where TColor : unmanaged, IPixel<TColor>
    {
        cancellationToken.ThrowIfCancellationRequested();

        // DrawBlockImage adds to this count through a ref parameter; the count is compared with
        // the full pixel count after each block.
        var opaquePixelCount = 0L;
        var fullPixelCount = (long)destWidth * destHeight;

        var projection = renderParams.Projection;
        var scale = renderParams.Scale;
        var w = projection.W;
        var u = projection.U;
        var v = projection.V;
        var centerX = destWidth / 2.0;
        var centerY = destHeight / 2.0;
        var anchorRefX = anchorIsCenter ? centerX : 0;
        var anchorRefY = anchorIsCenter ? centerY : 0;
        var anchorSize = IsometricBlockModelRenderer.CalculateImageSize(renderParams);

        // Integer division drops the odd pixel: a 33-pixel-wide image gives radius 16, so destRect
        // below starts 16 pixels left of the centre and still spans all 33.
        var anchorRadiusX = anchorSize.Width / 2;
        var anchorRadiusY = anchorSize.Height / 2;
        var anchorRadiusXDouble = (double)anchorRadiusX;
        var anchorRadiusYDouble = (double)anchorRadiusY;
        // Each step direction follows the sign of one W component: incrX steps the Y levels from
        // W.Y, incrZ steps X from W.X, and incrDepth steps Z from W.Z.
        var incrX = w.Y < 0 ? -1 : 1;
        var incrZ = w.X < 0 ? -1 : 1;
        var incrDepth = w.Z < 0 ? -1 : 1;

        // stopY is one past the last level in the walking direction, because the loop ends on
        // inequality rather than on a less-than test. With minY 0, maxY 10 and W.Y < 0 the loop
        // runs from 10 down to 0.
        int startY, stopY;
        if (w.Y < 0)
        {
            startY = maxY;
            stopY = minY - 1;
        }
        else
        {
            startY = minY;
            stopY = maxY + 1;
        }

        var offsetVector = new Point3D(8, 8, 8) -
                           new Point3D(
                               anchorBlockX * 16,
                               anchorBlockY * 16,
                               anchorBlockZ * 16);
        var baseU = offsetVector.DotProduct(u);
        var baseV = offsetVector.DotProduct(v);

        // The per-pixel opacity buffer is allocated only when water is at least partly transparent
        // and is not limited to zero visible depth. Otherwise opacitySpan is empty and the Clear
        // below does nothing.
        using var opacityMap = options.WaterTransparency > 0 && (!options.WaterUseDepthLimit || options.WaterVisibleDepth != 0) ? Allocator<byte>.Shared.Allocate(destWidth * destHeight) : null;

        Span<byte> opacitySpan = opacityMap != null ? opacityMap.Memory.Span : default;

        opacitySpan.Clear();

        // One colour accumulator per pixel, zeroed so that blending starts from nothing.
        using var colorCacheOwner = Allocator<Vector4>.Shared.Allocate(destWidth * destHeight);
        var colorCache = colorCacheOwner.Memory.Span;

        colorCache.Clear();

        // Each cell covers 8×8 pixels and counts down as DrawBlockImage marks pixels.
        using var occupationMap = new OccupationMap(destWidth, destHeight, 8);

        // Shadows are applied only when both a shadow map and a caster are given.
        var usingShadows = shadowMap != null && shadowCaster != null;

        for (int yLevel = startY; yLevel != stopY; yLevel += incrX)
        {
            double minDestPixelX = double.MaxValue, maxDestPixelX = double.MinValue;
            double minDestPixelY = double.MaxValue, maxDestPixelY = double.MinValue;

            // This is the same corner unprojection as in GetSourceChunks; here destPixelX and
            // destPixelY hold fractional block X and Z, not pixels.
            var destPixelYValues = (double[])[
                -anchorRefY - anchorRadiusYDouble,
                destHeight - anchorRefY + anchorRadiusYDouble];
            var yBiased = (yLevel + 0.5 - anchorBlockY) * 16;

            var destPixelXValues = (double[])[
                -anchorRefX - anchorRadiusXDouble,
                destWidth - anchorRefX + anchorRadiusXDouble];
            foreach (var destPixelXValue in destPixelXValues)
            {
                foreach (var destPixelYValue in destPixelYValues)
                {
                    var projectedX = destPixelXValue / scale;
                    var projectedY = -destPixelYValue / scale;

                    var (res1, res2) = projection.UnprojectHorizontal(projectedX, projectedY, yBiased);
                    var relX = res1;
                    var relZ = res2;

                    var destPixelX = anchorBlockX + relX / 16;
                    var destPixelY = anchorBlockZ + relZ / 16;
                    var value = (double)destPixelX;
                    if (value < minDestPixelX) minDestPixelX = value;
                    if (value > maxDestPixelX) maxDestPixelX = value;
                    value = (double)destPixelY;
                    if (value < minDestPixelY) minDestPixelY = value;
                    if (value > maxDestPixelY) maxDestPixelY = value;
                }
            }

            var xMin = (int)Math.Floor(minDestPixelX);
            var xMax = (int)Math.Floor(maxDestPixelX);
            var zMin = (int)Math.Floor(minDestPixelY);
            var zMax = (int)Math.Floor(maxDestPixelY);

            // Each range is walked from the end its direction selects, and the stop value is one
            // step beyond the range. For incrZ < 0 and an X range of -3..5, the walk starts at 5
            // and stops at -4.
            var startX = incrZ < 0 ? xMax : xMin;
            var stopX = incrZ < 0 ? xMin - 1 : xMax + 1;
            var startZ = incrDepth < 0 ? zMax : zMin;
            var stopZ = incrDepth < 0 ? zMin - 1 : zMax + 1;

            var unitDestX = 16 * u.X * scale;
            var unitDestX2 = -(16 * v.X) * scale;
            var unitDestY = 16 * u.Y * scale;
            var unitDestY2 = -(16 * v.Y) * scale;
            var unitDestZ = 16 * u.Z * scale;
            var unitDestZ2 = -(16 * v.Z) * scale;
            var baseXValue = anchorRefX + baseU * scale;
            var baseYValue = anchorRefY - baseV * scale;

            var baseX = baseXValue + yLevel * unitDestY;
            var baseY = baseYValue + yLevel * unitDestY2;

            for (int iDepth = startZ; iDepth != stopZ; iDepth += incrDepth)
            {
                // Checked once per Z row, so a long render can be cancelled between rows.
                cancellationToken.ThrowIfCancellationRequested();

                var addXBase = baseX + iDepth * unitDestZ;
                var addYBase = baseY + iDepth * unitDestZ2;

                for (int iX = startX; iX != stopX; iX += incrZ)
                {
                    var addX = addXBase + iX * unitDestX;
                    var addY = addYBase + iX * unitDestX2;
                    var destPixelX = (int)Math.Round(addX);
                    var destPixelY = (int)Math.Round(addY);

                    // The rectangle of the block image, centred on its rounded pixel position.
                    var destRect = new IntRect(destPixelX - anchorRadiusX, destPixelY - anchorRadiusY, anchorSize.Width, anchorSize.Height);
                    // Rectangles wholly outside the viewport are skipped; Right and Bottom are
                    // treated as exclusive edges here.
                    if (destRect.Right <= 0 || destRect.Left >= destWidth ||
                        destRect.Bottom <= 0 || destRect.Top >= destHeight)
                    {
                        continue;
                    }

                    // When every occupation cell under the rectangle is counted as filled, the
                    // block is skipped before spriteFunc is even called.
                    if (occupationMap.IsOccupied(destRect))
                    {
                        continue;
                    }

                    // spriteFunc takes block X, Y and Z in that order and supplies the images,
                    // neighbour maps, tints and water flags for the block.
                    var alphaTest = spriteFunc(iX, yLevel, iDepth);

                    // A block with no block image is skipped entirely, even when it carries a
                    // water image.
                    if (alphaTest.BlockImage is null)
                    {
                        continue;
                    }

                    // The water image is drawn before the block image at the same position, using
                    // the water tint and with the water flag forced on.
                    if (alphaTest.WaterImage != null)
                    {
                        DrawBlockImage<TColor>(destSpan, opacitySpan, colorCache, alphaTest.WaterImage,
                            alphaTest.NeighborMap, alphaTest.EdgeNeighborMap, alphaTest.UseAmbientOcclusion, alphaTest.UseTopEdgeLight,
                            new Rgba32(alphaTest.WaterTint).ToScaledVector4(), true,
                            options, destWidth, destHeight, hittestBuffer, fineHitTestBuffer,
                            hittestAnchorBlockX, hittestAnchorBlockY, hittestAnchorBlockZ,
                            usingShadows, shadowCaster, shadowMap, ref opaquePixelCount, occupationMap,
                            iX, yLevel, iDepth, destPixelX, destPixelY);
                    }

                    if (alphaTest.BlockImage is not null)
                    {
                        // The block image is drawn with the block tint and the block's own IsWater
                        // flag.
                        DrawBlockImage<TColor>(destSpan, opacitySpan, colorCache, alphaTest.BlockImage,
                            alphaTest.NeighborMap, alphaTest.EdgeNeighborMap, alphaTest.UseAmbientOcclusion, alphaTest.UseTopEdgeLight,
                            new Rgba32(alphaTest.Tint).ToScaledVector4(), alphaTest.IsWater,
                            options, destWidth, destHeight, hittestBuffer, fineHitTestBuffer,
                            hittestAnchorBlockX, hittestAnchorBlockY, hittestAnchorBlockZ,
                            usingShadows, shadowCaster, shadowMap, ref opaquePixelCount, occupationMap,
                            iX, yLevel, iDepth, destPixelX, destPixelY);
                    }

                    // Once every pixel has been counted opaque, no further blocks are visited.
                    if (opaquePixelCount >= fullPixelCount)
                    {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the first three values of a fine hit-test entry to integer block coordinates as
    /// fractional offsets. Block (3,64,-2) with (0.25,0.5,0.75) gives (3.25,64.5,-1.25). The span
    /// needs at least three elements.
    /// </summary>
    private static Point3D FineHitTestToWorld(int x, int y, int z, ReadOnlySpan<float> fineHittestValue)
    {
        var xFrac = fineHittestValue[0];
        var yFrac = fineHittestValue[1];
        var zFrac = fineHittestValue[2];
        return new Point3D(x + xFrac, y + yFrac, z + zFrac);
    }
}
