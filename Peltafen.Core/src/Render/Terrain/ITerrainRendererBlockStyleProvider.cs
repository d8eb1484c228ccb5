/*
 * Resolves overground and underground render styles for a block state, optionally per biome. Only
 * the overground lookup lets the biome be left out, and EnsureAccessible, the async batch step
 * over blocks, block states and optional biomes, includes underground styles by default.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Textures;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

public interface ITerrainRendererBlockStyleProvider
{
    TerrainRendererBlockStyle GetOvergroundStyle(int blockState, int? biome = null);
    TerrainRendererBlockStyle GetUndergroundStyle(int blockState, int? biome);
    Task EnsureAccessible(ReadOnlyMemory<int> blocks, ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int>? biomes, bool includeUnderground = true);
}
