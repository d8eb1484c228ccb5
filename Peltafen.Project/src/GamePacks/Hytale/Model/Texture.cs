/*
 * Texture names for one block texture entry, chosen per face, with an optional weight.
 */
namespace Peltafen.Project.GamePacks.Hytale.Model;

public class Texture
{
    public double? Weight { get; set; }
    public string Sides { get; set; }
    public string UpDown { get; set; }
    public string Up { get; set; }
    public string All { get; set; }
}
