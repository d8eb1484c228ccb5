/*
 * Holds optional rendering settings for a block: biome grass or foliage tinting, a fixed tint, an
 * average color, and shading and blocking flags.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Project.GamePacks.Java;

public class DatapackBlockMeta
{
    public bool? UseBiomeGrassTint { get; set; }
    public bool? UseBiomeFoliageTint { get; set; }
    public Rgb24? TextureTint { get; set; }
    public Rgb24? AverageColor { get; set; }
    public bool? Shadowless { get; set; }
    public bool? Shadeless { get; set; }
    public bool? NonBlocking { get; set; }
}
