/*
 * Holds the six per-direction faces of a block model element; each may be null, and style
 * generation reads the tint index of all but Down.
 */
namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaBlockModelElementFaces
{
    public JavaBlockElementModelFace North { get; set; }
    public JavaBlockElementModelFace South { get; set; }
    public JavaBlockElementModelFace West { get; set; }
    public JavaBlockElementModelFace East { get; set; }
    public JavaBlockElementModelFace Up { get; set; }
    public JavaBlockElementModelFace Down { get; set; }
}
