/*
 * Holds the six optional faces of a model element as settable concrete faces. Each face is also
 * exposed through a read-only interface property, so code using the interface sees the same
 * objects that were assigned.
 */
namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModelElementFaces : IBlockModelElementFaces
{
    public RenderBlockModelElementFace? North { get; set; }
    public RenderBlockModelElementFace? South { get; set; }
    public RenderBlockModelElementFace? West { get; set; }
    public RenderBlockModelElementFace? East { get; set; }
    public RenderBlockModelElementFace? Up { get; set; }
    public RenderBlockModelElementFace? Down { get; set; }

    IBlockModelElementFace? IBlockModelElementFaces.North => North;
    IBlockModelElementFace? IBlockModelElementFaces.South => South;
    IBlockModelElementFace? IBlockModelElementFaces.West => West;
    IBlockModelElementFace? IBlockModelElementFaces.East => East;
    IBlockModelElementFace? IBlockModelElementFaces.Up => Up;
    IBlockModelElementFace? IBlockModelElementFaces.Down => Down;
}
