/*
 * Flags computed for one block state from its tags: block type, filtering, water, glass, barrier,
 * shadow and shade behaviour, shadow opacity and an optional replacement state.
 */
namespace Peltafen.Core.Tiles.Terrain.Slice;

using Peltafen.Level.Abstractions.BlockRegistry;

public class SliceGeneratorBlockStateSettings
{
    public BlockType BlockType { get; set; }
    public bool IsFiltered { get; set; }
    public bool IsWaterlogged { get; set; }
    public bool IsShadowless { get; set; }
    public bool IsShadeless { get; set; }
    /// <summary>
    /// Defaults to 0xff, the top of the 0–255 scale onto which the provider maps its water and
    /// foliage opacity percentages.
    /// </summary>
    public byte ShadowOpacity { get; set; } = 0xff;
    public bool IsWater { get; set; }
    public bool IsGlass { get; set; }
    public bool IsBarrier { get; set; }
    public IBlockState? Replacement { get; set; }
    public bool IsIsoShadowless { get; set; }

    /// <summary>
    /// A single shared instance holding the default values.
    /// </summary>
    public static SliceGeneratorBlockStateSettings Default = new SliceGeneratorBlockStateSettings();
}
