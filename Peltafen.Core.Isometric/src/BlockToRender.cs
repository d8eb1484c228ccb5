using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

/// <summary>
/// A block's pre-resolved render inputs.
/// Passed to <see cref="IsometricViewportRenderer.Render"/>.
/// </summary>
public struct BlockToRender
{
	/// <summary>
	/// As a struct, a default instance has null images, zero maps and tints, and every flag off.
	/// </summary>
	public BlockStateCombinedImage? BlockImage;

	public ulong NeighborMap;

	/// <summary>
	/// Set to enable AO on block.
	/// </summary>
	public bool UseAmbientOcclusion;

	public uint Tint;

	public bool IsWater;

	public BlockStateCombinedImage? WaterImage;

	public uint WaterTint;

	public bool UseTopEdgeLight;

	public ulong EdgeNeighborMap;
}
