/*
 * Entity contract: id, optional custom name and block position.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldEntity
{
    string Id { get; }

    string? CustomName { get; }

    BlockPoint Location { get; }
}
