namespace Peltafen.Level.Abstractions.BiomeRegistry;

/// <summary>
/// Maps biome numbers to the biomes in this version.
/// </summary>
public interface IBiomeNumberMap
{
    IBiome GetBiome(int biomeNumber);

    /// <summary>
    /// Supplies the number-to-biome-id pairs that GetBiome resolves against.
    /// </summary>
    void SetBiomeIds(IDictionary<int, string> mappings);
}
