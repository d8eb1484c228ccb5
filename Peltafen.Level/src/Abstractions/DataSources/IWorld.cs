/*
 * World contract joining dimensions, properties, the parsed level NBT root, a registry, player
 * data and metrics; dimensions are listed by id and loaded asynchronously with optional progress
 * reporting.
 */
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.Abstractions.DataSources;

/// <summary>
/// Combines all regions, entities of multiple dimensions.
/// e.g. Overworld, Nether, End
/// </summary>
public interface IWorld : IAsyncDisposable
{
    IEnumerable<string> EnumDimensionIds();
    Task<IWorldDimension> GetDimensionAsync(string dimensionId, CancellationToken ctsToken, IProgressHandler? progressHandler = null);
    IWorldProperties Properties { get; }
    RootTag LevelDatNbt { get; }
    /// <summary>
    /// RootPath is nullable, so a world may have no filesystem root.
    /// </summary>
    string? RootPath { get; }
    IWorldRegistry Registry { get; }
    WorldType Type { get; }
    Task<IReadOnlyCollection<string>> EnumPlayerIdsAsync();
    Task<RootTag?> GetPlayerNbt(string playerId);
    Task<IPlayer?> GetPlayer(string id);

    WorldMetrics WorldMetrics { get; }

    string DefaultNamespace { get; }
}
