/*
 * One box of a model, given by From and To corner arrays, with optional rotation, faces and shade
 * direction.
 */
namespace Peltafen.Core.Isometric;

public class ModelElement
{
    public required double[] From { get; set; }
    public required double[] To { get; set; }

    public ModelElementRotation? Rotation { get; set; }
    public ModelFaces? Faces { get; set; }
    public Direction? ShadeDirectionOverride { get; set; }
}
