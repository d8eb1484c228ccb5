/*
 * Block properties deserialized from a Hytale item's JSON. HytaleTextureAverageSetter reads the
 * tint, texture and custom-model fields, and merges several of them down the item's Parent chain,
 * where a null value means inherit.
 */
namespace Peltafen.Project.GamePacks.Hytale.Model;

public class BlockType
{
    public string ParticleColor { get; set; }
    public string TextureComputedColor { get; set; }
    public string Material { get; set; }
    public string Group { get; set; }
    public string PhysicalMaterialId { get; set; }
    public string DrawType { get; set; }
    public string TextureSideMask { get; set; }
    public List<Texture> Textures { get; set; }
    public List<CustomModelTexture> CustomModelTexture { get; set; }
    public string CustomModel { get; set; }
    public double? CustomModelScale { get; set; }
    public string[] Tint { get; set; }
    public string[] TintUp { get; set; }
    /// <summary>
    /// A positive value here, or in BiomeTintUp, which is checked first, makes the averaging code
    /// use the grass marker instead of textures.
    /// </summary>
    public double? BiomeTint { get; set; }
    public double? BiomeTintUp { get; set; }
    public double? BiomeTintDown { get; set; }
    public double? BiomeTintNorth { get; set; }
    public double? BiomeTintSouth { get; set; }
    public double? BiomeTintEast { get; set; }
    public double? BiomeTintWest { get; set; }
}
