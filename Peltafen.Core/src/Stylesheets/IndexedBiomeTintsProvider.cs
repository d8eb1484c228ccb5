/*
 * Returns the biome tints for each biome, caching them in an array slot chosen by the biome's
 * index. A null biome gets DefaultBiomeTints. Otherwise the first request for an index asks the
 * generator for colors, and later requests return the cached object.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Stylesheets;

public class IndexedBiomeTintsProvider : ITerrainRendererBiomeTintsProvider
{
	/// <summary>
	/// Indexed directly by biome index, and a null slot means the tints have not been generated
	/// yet.
	/// </summary>
	private readonly BiomeTints[] _colors = new BiomeTints[1024];

	public IndexedBiomeTintsProvider(TerrainRendererBlockStylesGenerator generator,
		IBiomeTintsProvider tints)
	{
		Generator = generator;
		Tints = tints;
		DefaultBiomeTints = new BiomeTints
		{
			Foliage = Rgba32.ParseHex("#ff0000"),
			Grass = Rgba32.ParseHex("#ff0000"),
			Water = Rgba32.ParseHex("#ff0000")
		};
	}

	public TerrainRendererBlockStylesGenerator Generator { get; }
	public IBiomeTintsProvider Tints { get; }

	public BiomeTints GetBiomeTints(IBiome? biome)
	{
		if (biome is null)
		{
			return DefaultBiomeTints;
		}

		var inx = biome.Index;
		var style = (BiomeTints?)null;

		style ??= _colors[inx];
		if (style is not null) return style;

		// Cache miss, so the generated tints are stored before returning them.
		style = Generator.GenerateBiomeColors(Tints, biome);
		_colors[inx] = style;
		return style;
	}

	public BiomeTints DefaultBiomeTints { get; set; }
}
