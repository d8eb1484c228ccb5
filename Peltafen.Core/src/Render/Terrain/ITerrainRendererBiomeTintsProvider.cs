/*
 * Gives biome tints by biome index, a default tint set, and an async step over a batch of biomes.
 */
namespace Peltafen.Core.Render.Terrain;

public interface ITerrainRendererBiomeTintsProvider
{
    TerrainRendererBiomeTints GetBiomeTints(int biome);
    Task EnsureGenerated(ReadOnlyMemory<int> biomes);
    TerrainRendererBiomeTints DefaultBiomeTints { get; }
}
