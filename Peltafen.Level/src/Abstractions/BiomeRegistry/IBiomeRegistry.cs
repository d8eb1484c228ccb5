/*
 * Biome registry contract: fetch by index, get or add by text name or by byte key, test presence,
 * and observe each biome as it is added.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.BiomeRegistry;

public interface IBiomeRegistry
{
    IBiome[] GetBiomes();

    IBiome GetOrAddBiome(StringSegment biomeName);

    IBiome GetOrAddBiome(BlockKey biomeKey);

    IBiome GetBiome(int biomeIndex);

    bool HasBiome(string biomeId);

    IObservable<IBiome> BiomeAdded { get; }
}
