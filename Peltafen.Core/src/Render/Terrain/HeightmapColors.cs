/*
 * Maps a Y range onto a color ramp: the color for Y is ColorMap[Y - MinY], and MaxY is the last Y
 * that has a color. The defaults are a 384-entry grey ramp and a 384-entry blue ramp starting at
 * -64, and a 128-entry water depth ramp that goes from full blue at depth 0 toward black.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Terrain;

public class HeightmapColors
{
    public static HeightmapColors DefaultHeightmapColors { get; set; } = new() { MinY = -64, ColorMap = Enumerable.Range(0, 384).Select(x => new Rgba32(x / 384f, x / 384f, x / 384f, 1)).ToArray() };

    public static HeightmapColors DefaultWaterHeightmapColors { get; set; } = new()
    {
        MinY = -64,
        ColorMap = Enumerable.Range(0, 384).Select(x => new Rgba32(0f, 0f, x / 384f, 1)).ToArray()
    };

    public static HeightmapColors DefaultWaterDepthmapColors { get; set; } = new()
    {
        MinY = 0,
        ColorMap = Enumerable.Range(0, 128).Select(x => new Rgba32(0f, 0f, 1f - x / 128f, 1)).ToArray()
    };

    public required int MinY { get; init; }

    /// <summary>
    /// Example: MinY -64 with 384 colors gives 319.
    /// </summary>
    public int MaxY => MinY + ColorMap.Length - 1;

    public required Rgba32[] ColorMap { get; init; }
}
