/*
 * Common world properties: level name and player properties, plus nullable seed, spawn,
 * last-played time, game type, difficulty, version text and world border geometry.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldProperties
{
    IWorldPlayerProperties PlayerProperties { get; }
    string LevelName { get; }
    long? RandomSeed { get; }
    BlockPoint? SpawnPosition { get; }
    DateTime? LastPlayed { get; }
    int? GameType { get; }
    string? Difficulty { get; }
    string? DisplayVersion { get; }
    BlockRect? WorldBorderBlockRect { get; }
    double? BorderSize { get; }
    double? BorderCenterX { get; }
    double? BorderCenterZ { get; }
}
