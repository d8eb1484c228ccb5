/*
 * Describes one element face, whose UV, texture, tint index, rotation and color are all optional.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelElementFace
{
    double[]? Uv { get; }
    string? Texture { get; }
    int? TintIndex { get; }
    int? Rotation { get; }
    Rgba32? Color { get; }
}
