/*
 * Gives each block face its own material reference, and each reference holds a texture name.
 */
namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class MaterialInstance
{
    public string? Texture { get; set; }
}

public class MaterialInstances
{
    public MaterialInstance? Down { get; set; }
    public MaterialInstance? East { get; set; }
    public MaterialInstance? North { get; set; }
    public MaterialInstance? South { get; set; }
    public MaterialInstance? Up { get; set; }
    public MaterialInstance? West { get; set; }

    /// <summary>
    /// This setter is write-only. It stores the same instance in all six faces, so changing that
    /// instance's Texture later affects every face.
    /// </summary>
    public MaterialInstance All
    {
        set
        {
            East = value;
            West = value;
            North = value;
            South = value;
            Up = value;
            Down = value;
        }
    }
}
