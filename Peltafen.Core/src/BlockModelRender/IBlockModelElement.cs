/*
 * Describes one element: From and To arrays, an optional rotation, and its faces.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelElement
{
    double[] From { get; }
    double[] To { get; }
    IBlockModelElementRotation? Rotation { get; }
    IBlockModelElementFaces Faces { get; }
}
