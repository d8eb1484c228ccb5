/*
 * Writes block pixels into the shared destination buffer at DestX, DestY with row length
 * DestStride, and afterwards lightens or darkens them. Each block fills a ZoomFactor by ZoomFactor
 * square whose corner is the block's offset from BlockRect times ZoomFactor. RenderBlockTextured
 * draws a block texture or hands the block to RenderBlock, SetColor and FillRect paint plain
 * colour, and ApplyShade reworks pixels that are already written with elevation shading, shadows
 * and cave enhancements. ApplyShade therefore has to run after the blocks of the same area have
 * been drawn.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Graphics;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain;

public partial class TerrainRendererState<TPixel>
{
    /// <summary>
    /// Returns false when the top block has no block state; with no texture it returns whatever
    /// RenderBlock returns. A translucent texture advances sliceBlocks past the top block, and
    /// renderedDestRect grows to cover the drawn square.
    /// </summary>
    public bool RenderBlockTextured(BlockPoint blockPoint, IEnumerator<SliceBlock> sliceBlocks, uint tint, ref IntRect renderedDestRect, bool nightMode, int width, bool useBlockModels)
    {
        var top = sliceBlocks.Current;
        if(top.BlockState == null) return false;

        // With block models off, or when no texture is found, the block goes to RenderBlock
        // instead.
        var image = useBlockModels ? GetBlockTexture(top, ModelRenderProvider) : null;
        if(image == null) return RenderBlock(blockPoint, sliceBlocks, tint, ref renderedDestRect);

        // Underground and overground blocks look up different styles, and
        // Options.UnknownBlockStyle covers a missing one; style can still be null, so each later
        // use goes through ?.
        var style = (top.IsUnderground ? StyleProvider.GetUndergroundStyle(top.BlockState.Value, top.Biome) : StyleProvider.GetOvergroundStyle(top.BlockState.Value, top.Biome)) ?? Options.UnknownBlockStyle;
        // Hashing the block coordinates gives a fixed index into the random tables, so a block
        // keeps the same rotation and flips on every render. The uint cast keeps the index
        // non-negative for negative coordinates. With a 256-entry table, block (1, 0) gives
        // 73856093 % 256 = 93.
        var random = (int) ((uint) (blockPoint.X * 73856093 ^ blockPoint.Z * 19349663) % (uint) _randomR.Length);
        // A fixed TextureRotation takes precedence; otherwise a random rotation uses the low two
        // bits of the table entry, giving 0, 90, 180 or 270 degrees.
        var rotation = style?.TextureRotation ?? (style?.TextureRandomRotation == true ? (int?) (90 * (_randomR[random] & 3)) : null);
        var xFlip = style?.TextureRandomXFlip == true && (_randomH[random] & 1) != 0;
        var yFlip = style?.TextureRandomZFlip == true && (_randomV[random] & 1) != 0;
        // At night, block light 0..15 maps linearly onto 0.2..1.0, so light 0 gives 0.2 and light
        // 15 gives 1.0. By day the factor is 1 and the lightness step is skipped.
        var light = nightMode ? top.Light / 15d * 0.8 + 0.2 : 1d;
        var topY = top.TopY;

        // colour of the blocks below shows through the texture's translucent pixels
        Rgba32? below = null;
        if(!image.IsOpaque)
        {
            var color = new Rgba32(0, 0, 0, 0);
            // Colours of the blocks further down are accumulated until alpha reaches 255 or the
            // column runs out.
            while(color.A < 255 && sliceBlocks.MoveNext())
                color = AlphaBlend(color, GetBlockColor(sliceBlocks.Current, tint));
            // Forced opaque, so a column that ends before reaching full alpha still gives a solid
            // backing colour.
            color.A = 255;
            below = color;
        }

        // The block's offset inside BlockRect; times ZoomFactor it becomes the pixel offset from
        // DestX, DestY.
        var blockX = blockPoint.X - BlockRect.Left;
        var blockZ = blockPoint.Z - BlockRect.Top;
        var span = DestPixels.Span;
        TPixel pixel = default;
        for(var zz = 0; zz < ZoomFactor; zz++)
        for(var xx = 0; xx < ZoomFactor; xx++)
        {
            // Nearest-texel sampling: a 16-pixel texture at ZoomFactor 4 reads texels 0, 4, 8 and
            // 12 along each axis.
            var texel = GetBlockImagePixel(image, xx * image.Size / ZoomFactor, zz * image.Size / ZoomFactor, rotation, xFlip, yFlip, style?.TextureTint, top.Biome, BiomeTintsProvider);
            if(below != null) texel = AlphaBlend(texel, below.Value);
            if(light != 1d) texel.AdjustLightness(light);
            pixel.FromRgba32(texel);
            var x = ZoomFactor * blockX + xx;
            var y = ZoomFactor * blockZ + zz;
            span[(DestY + y) * DestStride + DestX + x] = pixel;
            // The heightmap is indexed from its own origin with row length width rather than
            // DestStride, and stores (topY + 1) * 256, so topY 63 gives 16384.
            if(DestPixelHeightmap is { } heightmap) heightmap.Span[y * width + x] = (topY + 1) * 256;
        }

        // The block's square in destination pixels; BoundsRectOf takes this square alone while
        // renderedDestRect is still empty.
        var rect = IntRect.FromLtrb(DestX + (ZoomFactor * blockX), DestY + (ZoomFactor * blockZ), DestX + (ZoomFactor * (blockX + 1)), DestY + (ZoomFactor * (blockZ + 1)));
        renderedDestRect = IntRect.BoundsRectOf(renderedDestRect, rect);
        return true;
    }

    /// <summary>
    /// Fills the block's square with one colour, row by row, and fills the same square of
    /// DestPixelHeightmap2D with height when that map is set.
    /// </summary>
    private void SetColor(BlockPoint blockPoint, Rgba32 color, int height)
    {
        var x = ZoomFactor * (blockPoint.X - BlockRect.Left);
        var y = ZoomFactor * (blockPoint.Z - BlockRect.Top);
        TPixel pixel = default;
        pixel.FromRgba32(color);
        for(var zz = 0; zz < ZoomFactor; zz++)
        {
            DestPixels.Span.Slice((DestY + y + zz) * DestStride + DestX + x, ZoomFactor).Fill(pixel);
            if(DestPixelHeightmap2D is { } heightmap) heightmap.Span.GetRowSpan(y + zz).Slice(x, ZoomFactor).Fill(height);
        }
    }

    /// <summary>
    /// Blends color over each pixel of the part of blockRect that lies inside BlockRect, reading
    /// the existing pixel back as the background; an area outside BlockRect changes nothing.
    /// </summary>
    public void FillRect(BlockRect blockRect, Rgba32 color)
    {
        var rect = BlockRect.Intersect(blockRect, BlockRect);
        if(rect.IsEmpty) return;

        var span = DestPixels.Span;
        Rgba32 background = default;
        // The bounds are pixel offsets from DestX, DestY: the intersection's edges relative to
        // BlockRect, times ZoomFactor.
        for(var y = ZoomFactor * (rect.Top - BlockRect.Top); y < ZoomFactor * (rect.Bottom - BlockRect.Top); y++)
        for(var x = ZoomFactor * (rect.Left - BlockRect.Left); x < ZoomFactor * (rect.Right - BlockRect.Left); x++)
        {
            ref var pixel = ref span[(DestY + y) * DestStride + DestX + x];
            pixel.ToRgba32(ref background);
            pixel.FromRgba32(AlphaBlend(color, background));
        }
    }

    /// <summary>
    /// Scales the lightness of each pixel in the width by height area at x, y through Rgba32 and
    /// back. The coordinates are absolute buffer positions that already include DestX and DestY.
    /// </summary>
    private static void AdjustLightness(Memory<TPixel> destPixels, int destStride, int x, int y, int width, int height, double factor)
    {
        var span = destPixels.Span;
        Rgba32 color = default;
        for(var yy = y; yy < y + height; yy++)
        for(var xx = x; xx < x + width; xx++)
        {
            ref var pixel = ref span[yy * destStride + xx];
            pixel.ToRgba32(ref color);
            color.AdjustLightness(factor);
            pixel.FromRgba32(color);
        }
    }

    // hill shading from the elevation map, cave outlines and cast shadows over the rendered blocks
    public void ApplyShade(BlockRect blockRect, ElevationMap elevationMap, IShadowMap? shadowMap, ShadowCaster? shadowCaster, bool blockEdgeShading, bool useElevationShading, bool useCaveEnhancements)
    {
        // One ShadowContext is shared by reference across all blocks, while each block gets its
        // own BlockContext below.
        var a = new ShadowContext { state = this, shadowMap = shadowMap, shadowCaster = shadowCaster, elevationMap = elevationMap, shadowStrength = Options.ShadowStrength };
        // The row length of the elevation arrays, which the shader routines need along with ex and
        // ez.
        var w = elevationMap.BlockRect.Width;
        for(var z = 0; z < blockRect.Height; z++)
        for(var x = 0; x < blockRect.Width; x++)
        {
            var blockPoint = new BlockPoint(blockRect.Left + x, blockRect.Top + z);
            // ex and ez index the elevation map from its own corner, so blockRect has to lie
            // inside elevationMap.BlockRect; the arrays are indexed [z, x].
            var ex = blockPoint.X - elevationMap.BlockRect.Left;
            var ez = blockPoint.Z - elevationMap.BlockRect.Top;
            var elevation = elevationMap.Elevations[ez, ex];
            // short.MinValue marks a block with no elevation, and such a block gets no shading,
            // shadow or cave enhancement.
            if(elevation == short.MinValue) continue;

            // The absolute buffer position of the block's square, which the shader calls use to
            // write the pixels directly.
            var imageX = DestX + ZoomFactor * (blockPoint.X - BlockRect.Left);
            var imageY = DestY + ZoomFactor * (blockPoint.Z - BlockRect.Top);

            // Edge shading lets TerrainShader shade each pixel. Otherwise a single shade per
            // block, weakened by water depth, scales the whole square by 1 + shade, so a shade of
            // -0.2 darkens it to 0.8; a shade of 0 is skipped.
            if(useElevationShading)
            {
                if(blockEdgeShading)
                {
                    TerrainShader.ApplyShadingOnPixel(elevationMap.Elevations, elevationMap.Depths, elevationMap.CaveMap, ex, ez, w, ZoomFactor, DestPixels, DestStride, imageX, imageY, 1.0, Options.WaterVisibilityRange, Options.SunDirectionAngle);
                }
                else
                {
                    var shade = TerrainShader.CalcShading(elevationMap.Elevations, elevationMap.Depths, ex, ez, w, Options.SunDirectionAngle);
                    shade = TerrainShader.ApplyDepthTranslucency(shade, elevationMap.Depths[ez, ex], Options.WaterVisibilityRange);
                    if(shade != 0) AdjustLightness(DestPixels, DestStride, imageX, imageY, ZoomFactor, ZoomFactor, 1 + shade);
                }
            }

            if(shadowCaster != null)
            {
                // elevation + 1 is the height just above the block's top. x and z are offsets from
                // BlockRect, and each of the ZoomFactor squared pixels gets its own shadow test.
                var b = new BlockContext { x = blockPoint.X - BlockRect.Left, z = blockPoint.Z - BlockRect.Top, elevation = (short) (elevation + 1), blockPoint = blockPoint, imageX = imageX, imageY = imageY };
                for(var zz = 0; zz < ZoomFactor; zz++)
                for(var xx = 0; xx < ZoomFactor; xx++)
                    ApplyShadowToPixel(xx, zz, ref a, ref b);
            }

            // Cave enhancements run last, on pixels that shading and shadows have already changed.
            if(useCaveEnhancements)
                TerrainShader.ApplyCaveEnhancements(elevationMap.Elevations, elevationMap.CaveMap, ex, ez, w, ZoomFactor, DestPixels, DestStride, imageX, imageY);
        }
    }
}
