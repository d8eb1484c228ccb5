/*
 * Optional rotation of an element; each field may be null when unset.
 */
namespace Peltafen.Core.Isometric;

public class ModelElementRotation
{
    public double[]? Origin { get; set; }
    public Axis? Axis { get; set; }
    public double? Angle { get; set; }
    public bool? Rescale { get; set; }
}
