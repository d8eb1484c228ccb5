/*
 * Specializes the cache holder for nullable chunks keyed by chunk point, and adds Y bounds and a
 * chunk rectangle.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Cache;

public interface
    IAsyncChunkCacheHolder : IAsyncCacheHolder<ChunkPoint, IWorldChunk?>
{
    int MinY { get; }
    int MaxY { get; }
    ChunkRect ChunkRect { get; }
}
