/*
 * Has no world metadata to report: every property is get-only, with no initializer or setter, so
 * each one reads as null.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Hytale;

public class HytaleWorldProperties : IWorldProperties
{
    public IWorldPlayerProperties? PlayerProperties { get; }
    public string? LevelName { get; }
    public long? RandomSeed { get; }
    public BlockPoint? SpawnPosition { get; }
    public DateTime? LastPlayed { get; }
    public int? GameType { get; }
    public string? Difficulty { get; }
    public string? DisplayVersion { get; }
    public BlockRect? WorldBorderBlockRect { get; }
    public double? BorderSize { get; }
    public double? BorderCenterX { get; }
    public double? BorderCenterZ { get; }
}
