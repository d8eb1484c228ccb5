/*
 * Biome contract: a name from IHaveName plus an integer registry index.
 */
namespace Peltafen.Level.Abstractions.BiomeRegistry;

public interface IBiome : IHaveName
{
    int Index { get; }
}
