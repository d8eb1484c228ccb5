/*
 * Mutable IBlockModelElement that stores rotation and faces as concrete types; the explicit
 * interface members return them as interface types.
 */
namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModelElement : IBlockModelElement
{
    public RenderBlockModelElementRotation Rotation { get; set; }

    public RenderBlockModelElementFaces Faces { get; set; }

    public double[] From { get; set; }

    public double[] To { get; set; } 

    IBlockModelElementRotation IBlockModelElement.Rotation => Rotation;

    IBlockModelElementFaces IBlockModelElement.Faces => Faces;
}
