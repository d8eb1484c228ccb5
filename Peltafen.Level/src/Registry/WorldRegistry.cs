/*
 * Builds one set of registries for a world: blocks for the world's type, biomes, number maps over
 * those two, players and entities.
 */
using System;
using Serilog;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.EntityRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry.Biomes;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Level.Registry.Entities;

namespace Peltafen.Level.Registry;

public class WorldRegistry : IWorldRegistry, IDisposable
{
    public WorldRegistry(IWorld world, ILogger logger)
    {
        BlockRegistry = new Blocks.BlockRegistry(world.Type);
        BiomeRegistry = new Biomes.BiomeRegistry();
        // The number maps are built after the registries they take as constructor arguments.
        BlockNumberMap = new BlockNumberMap(BlockRegistry);
        BiomeNumberMap = new Biomes.BiomeNumberMap(BiomeRegistry, null);
        PlayerRegistry = new PlayerRegistry(world, logger);
        EntityRegistry = new Entities.EntityRegistry();
    }

    public IBlockRegistry BlockRegistry { get; }
    public IBiomeRegistry BiomeRegistry { get; }
    public IBiomeNumberMap BiomeNumberMap { get; }

    public IBlockNumberMap BlockNumberMap { get; }

    public IPlayerRegistry PlayerRegistry { get; }
    public IEntityRegistry EntityRegistry { get; }

    public void Dispose()
    {
        // Only the player registry is disposed here; the other registries are left as they are.
        PlayerRegistry.Dispose();
    }
}
