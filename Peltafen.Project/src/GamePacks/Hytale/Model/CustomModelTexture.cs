/*
 * One texture reference of a custom model, with an optional weight.
 */
namespace Peltafen.Project.GamePacks.Hytale.Model;

public class CustomModelTexture
{
    public double? Weight { get; set; }
    public string Texture { get; set; }
}
