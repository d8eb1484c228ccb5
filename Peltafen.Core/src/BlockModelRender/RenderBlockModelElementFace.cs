/*
 * Mutable IBlockModelElementFace holding UV values, a texture name, an optional tint index and
 * rotation, an alpha-ignore flag and an optional colour.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModelElementFace : IBlockModelElementFace
{
    public double[] Uv { get; set; }

    public string Texture { get; set; }

    public int? TintIndex { get; set; }

    public int? Rotation { get; set; }

    public bool IgnoreAlpha { get; set; }

    public Rgba32? Color { get; set; }
}
