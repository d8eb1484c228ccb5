/*
 * Carries a shadow map image, an optional pooled buffer of occluder words and a draw offset, plus
 * the shadow map mode choices.
 */
using Peltafen.Allocation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public record BlockModelShadowMap
{
    public Image<Rgba32>? Image;
    public IArrayPoolMemoryOwner<ulong>? OccludersBuffer;
    public double DrawOffsetInIsometricPixels;
}

public enum BlockModelShadowMapMode
{
    Bitmask,
    Alpha,
    Color
}
