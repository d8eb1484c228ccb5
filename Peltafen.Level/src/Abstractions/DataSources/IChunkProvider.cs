/*
 * Generic chunk source: asynchronous fetch that may yield null, enumeration of chunk points, and
 * presence tests by point or by rectangle.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IChunkProvider<T>
    where T : class
{
    ChunkRect BoundsChunkRect { get; }
    Task<T?> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken);
    IEnumerable<ChunkPoint> GetChunkPoints();
    bool HasChunk(ChunkPoint chunkPoint);
    bool HasAnyChunk(ChunkRect chunkRect);
}
