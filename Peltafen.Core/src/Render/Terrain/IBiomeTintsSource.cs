/*
 * Maps a biome object to its terrain renderer biome tints.
 */
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain;

public interface IBiomeTintsSource
{
    TerrainRendererBiomeTints GetBiomeTints(IBiome biome);
}
