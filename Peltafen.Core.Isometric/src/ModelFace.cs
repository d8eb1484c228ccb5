/*
 * One face's texture reference, optional UV rectangle, tint index and rotation.
 */
namespace Peltafen.Core.Isometric;

public class ModelFace
{
    public double[]? Uv { get; set; }
    public string? Texture { get; set; }

    public int? TintIndex { get; set; }

    public int? Rotation { get; set; }
}
