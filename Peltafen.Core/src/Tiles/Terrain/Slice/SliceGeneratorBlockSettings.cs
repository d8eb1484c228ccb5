/*
 * Classification flags for one block, consumed by slice generation.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class SliceGeneratorBlockSettings
{
	/// <summary>
	/// A shared instance with every flag false and no replacement.
	/// </summary>
	public static SliceGeneratorBlockSettings Default = new();

	public BlockType BlockType { get; set; }
	public bool IsFiltered { get; set; }
	public bool IsWaterlogged { get; set; }
	public bool IsFlat { get; set; }
	public bool IsFlatUnderwater { get; set; }
	public bool IsWater { get; set; }
	public bool IsGlass { get; set; }

	/// <summary>
	/// Set only when flowing water is swapped for the water state.
	/// </summary>
	public IBlockState? Replacement { get; set; }
}
