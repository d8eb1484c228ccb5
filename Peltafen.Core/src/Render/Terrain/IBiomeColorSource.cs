/*
 * Maps a biome object to its color, given as a string.
 */
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain;

public interface IBiomeColorSource
{
    string GetBiomeColor(IBiome biome);
}
