/*
 * Plain settable rotation data for a model element, where every value is optional.
 */
namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModelElementRotation : IBlockModelElementRotation
{
    public double[]? Origin { get; set; }
    public Axis? Axis { get; set; }
    public double? Angle { get; set; }
    public bool? Rescale { get; set; }
}
