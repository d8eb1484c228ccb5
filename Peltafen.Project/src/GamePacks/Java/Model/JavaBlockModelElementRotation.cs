/*
 * Rotation of a block model element: origin, axis name, and optional angle and rescale.
 */
namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaBlockModelElementRotation
{
    public double[] Origin { get; set; }
    public string Axis { get; set; }
    public double? Angle { get; set; }
    public bool? Rescale { get; set; }
}
