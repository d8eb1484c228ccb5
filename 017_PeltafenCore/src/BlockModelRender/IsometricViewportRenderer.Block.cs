using System.Numerics;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Shadows;
using Peltafen.Geometry;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public static partial class IsometricViewportRenderer
{
    /// <summary>
    /// Draws one block image front to back: a destination pixel with full alpha is final. Water in front of a pixel
    /// is kept in <paramref name="colorCache"/> and counted in <paramref name="opacitySpan"/> until something opaque
    /// (or the visible water depth) closes the pixel. The hit-test buffers get the block (3 shorts, relative to the
    /// hit-test anchor) and the point within it (3 floats).
    /// </summary>
    private static void DrawBlockImage<TColor>(
        Span<TColor> destSpan,
        Span<byte> opacitySpan,
        Span<Vector4> colorCache,
        BlockImageWithHitTest image,
        ulong neighborMap,
        ulong edgeNeighborMap,
        bool useAmbientOcclusion,
        bool useTopEdgeLight,
        Vector4 tint,
        bool isWater,
        IsometricViewportRendererOptions options,
        int destWidth,
        int destHeight,
        Memory<short>? hittestBuffer,
        Memory<float>? fineHitTestBuffer,
        int hittestAnchorBlockX,
        int hittestAnchorBlockY,
        int hittestAnchorBlockZ,
        bool usingShadows,
        DirectShadowCaster? shadowCaster,
        IShadowMap? shadowMap,
        ref long opaquePixelCount,
        OccupationMap occupationMap,
        int x,
        int y,
        int z,
        int destPixelX,
        int destPixelY) where TColor : unmanaged, IPixel<TColor>
    {
        var sprite = image.Image.Item;
        if (!sprite.DangerousTryGetSinglePixelMemory(out var spriteMemory))
            throw new InvalidOperationException("image.SinglePixelMemory failed");

        var source = spriteMemory.Span;
        var tints = image.TintIndexBuffer is { } t ? t.Item.Memory.Span : default;
        var fine = image.HitTestBuffer is { } f ? f.Item.Memory.Span : default;
        var blocks = hittestBuffer is { } hb ? hb.Span : default;
        var points = fineHitTestBuffer is { } fb ? fb.Span : default;
        var trackWater = !opacitySpan.IsEmpty;
        var left = destPixelX - sprite.Width / 2;
        var top = destPixelY - sprite.Height / 2;
        var blockPoint = new BlockPoint3D(x, y, z);

        for (var sy = Math.Max(0, -top); sy < sprite.Height && top + sy < destHeight; sy++)
        for (var sx = Math.Max(0, -left); sx < sprite.Width && left + sx < destWidth; sx++)
        {
            var si = sy * sprite.Width + sx;
            var di = (top + sy) * destWidth + left + sx;
            if (source[si].A == 0 || destSpan[di].ToScaledVector4().W >= 1)
                continue;

            var color = source[si].ToScaledVector4();
            options.TextureAdjustment.AdjustStraight(ref color);
            if (!tints.IsEmpty && tints[si] != byte.MaxValue)
                color *= new Vector4(tint.X, tint.Y, tint.Z, 1);

            var light = 1f;
            if (useAmbientOcclusion && image.AmbientOcclusionMap is { } ao)
                light *= 1 - options.AmbientOcclusionFactor * (1 - ao.GetAmbientOcclusion(sx, sy, neighborMap));
            if (usingShadows && !fine.IsEmpty)
            {
                var sun = image.ShadowMap?.IsIlluminated(sx, sy) == false
                    ? 0
                    : shadowCaster!.GetLight(blockPoint, FineHitTestToWorld(x, y, z, fine.Slice(si * 3, 3)), shadowMap!).X;
                light *= 1 - options.ShadowFactor * (1 - sun);
            }

            var rgb = new Vector3(color.X, color.Y, color.Z) * light;
            if (useTopEdgeLight && image.AmbientOcclusionMap is { } edges)
                rgb += (Vector3.One - rgb) * edges.GetTopEdgeExposure(sx, sy, edgeNeighborMap, options.TopEdgeLightWidth) * options.TopEdgeLightStrength;
            color = new Vector4(Vector3.Clamp(rgb, Vector3.Zero, Vector3.One), 1);
            options.FinalAdjustment.AdjustStraight(ref color);

            var depth = trackWater ? opacitySpan[di] : 0;
            var hit = depth == 0;
            if (isWater && trackWater)
            {
                opacitySpan[di] = (byte)Math.Min(depth + 1, byte.MaxValue);
                if (hit)
                    colorCache[di] = color;

                var closed = options.WaterUseDepthLimit && depth + 1 >= options.WaterVisibleDepth;
                color = colorCache[di] with { W = closed ? 1 : GetWaterOpacity(options, depth + 1) };
            }
            else if (!hit)
            {
                color = Vector4.Lerp(color, colorCache[di] with { W = 1 }, GetWaterOpacity(options, depth));
            }

            if (hit && !blocks.IsEmpty)
            {
                blocks[di * 3] = (short)(x - hittestAnchorBlockX);
                blocks[di * 3 + 1] = (short)(y - hittestAnchorBlockY);
                blocks[di * 3 + 2] = (short)(z - hittestAnchorBlockZ);
            }

            if (hit && !points.IsEmpty && !fine.IsEmpty)
                fine.Slice(si * 3, 3).CopyTo(points.Slice(di * 3, 3));

            TColor pixel = default;
            pixel.FromScaledVector4(color);
            destSpan[di] = pixel;
            if (color.W >= 1)
            {
                occupationMap.SetOccupied(left + sx, top + sy);
                opaquePixelCount++;
            }
        }
    }

    private static float GetWaterOpacity(IsometricViewportRendererOptions options, int depth)
    {
        var fading = options.WaterUseDepthLimit
            ? Math.Clamp((options.WaterVisibleDepth - depth) / (float)Math.Max(1, options.WaterSmoothFading), 0, 1)
            : 1;
        return 1 - options.WaterTransparency * fading;
    }
}
