/*
 * Declares read access to chunks of a reference type T within known chunk bounds, with cancellable
 * asynchronous loading and synchronous checks for whether chunks exist.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Level.Abstractions;

public interface IChunkProvider<T> where T : class
{
    ChunkRect BoundsChunkRect { get; }
    Task<T> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken);
    IEnumerable<ChunkPoint> GetChunkPoints();
    bool HasChunk(ChunkPoint chunkPoint);
    bool HasAnyChunk(ChunkRect chunkRect);
}
