/*
 * Holds an element's faces, one property per direction, and each of them may be null.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelElementFaces
{
    IBlockModelElementFace? North { get; }
    IBlockModelElementFace? South { get; }
    IBlockModelElementFace? West { get; }
    IBlockModelElementFace? East { get; }
    IBlockModelElementFace? Up { get; }
    IBlockModelElementFace? Down { get; }
}
