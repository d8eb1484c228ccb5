/*
 * Optional foliage, grass and water tint colors for one biome.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Stylesheets;

public class BiomeTints
{
	public Rgba32? Foliage { get; set; }
	public Rgba32? Grass { get; set; }
	public Rgba32? Water { get; set; }
}
