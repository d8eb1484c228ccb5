/*
 * Holds optional foliage, grass and water colours plus downfall and temperature values for a
 * biome; any may be null.
 */
using System.Text.Json.Serialization;
using SixLabors.ImageSharp.PixelFormats;
#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBiome
{
    public Rgb24? FoliageColor { get; set; }
    public Rgb24? GrassColor { get; set; }
    public Rgb24? WaterColor { get; set; }
    
    public double? Downfall { get; set; }
    public double? Temperature { get; set; }
}
