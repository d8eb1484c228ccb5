/*
 * Disposable chunk holding the entities found at one chunk location.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldEntityChunk : IDisposable
{
    ChunkPoint Location { get; }

    IReadOnlyList<IWorldEntity> Entities { get; }
}
