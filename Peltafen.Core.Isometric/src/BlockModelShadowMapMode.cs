namespace Peltafen.Core.Isometric;

/// <summary>
/// Bitmask is the first member, so it is the value of an unset field.
/// </summary>
public enum BlockModelShadowMapMode
{
	/// <summary>
	/// Occupancy only: each sampled voxel uses the block-state shadow map bitmask.
	/// </summary>
	Bitmask,

	/// <summary>
	/// Each sampled voxel uses the blue channel as transparency. Output alpha is 255 - blue,
	/// so white pixels are transparent, black pixels are opaque, and translucent pixels use
	/// partial-alpha shadow lookups.
	/// </summary>
	Alpha,

	/// <summary>
	/// Each sampled voxel uses the red/green/blue colors as the direct-shadow multiplier,
	/// and alpha controls how strongly that color is applied.
	/// </summary>
	Color
}
