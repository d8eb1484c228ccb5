/*
 * Holds one variant's sprite pixels with optional hit-test, ambient occlusion, tint index and
 * illumination layers.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public class BlockStateCombinedImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required Rgba32[] Image { get; init; }
    public float[] HitTestBuffer { get; init; }
    public AmbientOcclusionMap AmbientOcclusionMap { get; init; }
    public byte[] TintIndexBuffer { get; init; }
    /// <summary>
    /// Unlike the other members, this can be replaced after construction.
    /// </summary>
    public IsometricIlluminationMap IlluminationMap { get; set; }
}
