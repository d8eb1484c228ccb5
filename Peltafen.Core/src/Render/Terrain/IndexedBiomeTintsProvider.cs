/*
 * Caches tints per biome index, but only EnsureGenerated fills the cache. GetBiomeTints never
 * generates, and returns DefaultBiomeTints for any index not yet generated. Callers should
 * therefore run EnsureGenerated on the biomes they will render before reading tints.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain;

public class IndexedBiomeTintsProvider(IBiomeRegistry biomeRegistry, IBiomeTintsSource tints)
    : ITerrainRendererBiomeTintsProvider
{
    /// <summary>
    /// Indices must be in [0, 1024); a null slot means not generated yet.
    /// </summary>
    private readonly TerrainRendererBiomeTints[] _colors = new TerrainRendererBiomeTints[1024];

    public IBiomeTintsSource Tints { get; } = tints;

    public TerrainRendererBiomeTints GetBiomeTints(int biome)
        => _colors[biome] ?? DefaultBiomeTints;

    public async Task EnsureGenerated(ReadOnlyMemory<int> biomes)
    {
        for (var i = 0; i < biomes.Length; ++i)
        {
            var biome = biomes.Span[i];
            // A ref to the slot stores the result directly, so an index that repeats in the input
            // is generated once.
            ref var color = ref _colors[biome];
            if (color == null)
                color = GenerateBiomeColors(Tints, biome);
        }
    }

    /// <summary>
    /// Uses the source passed in rather than Tints, and the result is not cached here.
    /// </summary>
    public TerrainRendererBiomeTints GenerateBiomeColors(IBiomeTintsSource tintsSource, int biome)
    {
        var biomeInstance = biomeRegistry.GetBiome(biome);
        return tintsSource.GetBiomeTints(biomeInstance);
    }

    public TerrainRendererBiomeTints DefaultBiomeTints { get; set; } = new()
    {
        Foliage = Color.ParseHex("#71a74d").ToPixel<Rgba32>(),
        Grass = Color.ParseHex("#8eb971").ToPixel<Rgba32>(),
        Water = Color.ParseHex("#3F76E4").ToPixel<Rgba32>(),
    };
}
