/*
 * Disposable bundle of a world's block, biome, player and entity registries, plus the numeric
 * block and biome maps.
 */
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.EntityRegistry;

namespace Peltafen.Level.Abstractions;

public interface IWorldRegistry : IDisposable
{
    IBlockRegistry BlockRegistry { get; }

    IBiomeRegistry BiomeRegistry { get; }

    IBiomeNumberMap BiomeNumberMap { get; }

    IBlockNumberMap BlockNumberMap { get; }

    IPlayerRegistry PlayerRegistry { get; }

    IEntityRegistry EntityRegistry { get; }
}
