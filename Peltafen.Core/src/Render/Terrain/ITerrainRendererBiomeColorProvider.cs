/*
 * Looks up a nullable RGBA color for a biome index.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain;

public interface ITerrainRendererBiomeColorProvider
{
    Rgba32? GetBiomeColor(int biome);
}
