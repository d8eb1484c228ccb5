/*
 * Describes an element rotation: an origin array plus an optional axis, angle and rescale.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelElementRotation
{
    double[] Origin { get; }
    Axis? Axis { get; }
    double? Angle { get; }
    bool? Rescale { get; }
}
