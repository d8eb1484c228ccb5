/*
 * The six faces of an element by direction. Any of them may be null.
 */
namespace Peltafen.Core.Isometric;

public class ModelFaces
{
    public ModelFace? North { get; set; }
    public ModelFace? South { get; set; }
    public ModelFace? West { get; set; }
    public ModelFace? East { get; set; }
    public ModelFace? Up { get; set; }
    public ModelFace? Down { get; set; }
}
