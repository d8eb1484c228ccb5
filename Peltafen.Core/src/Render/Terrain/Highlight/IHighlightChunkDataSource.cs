/*
 * Disposable per-chunk highlight data source over a ChunkRect; ProcessChunk takes one chunk point
 * with its chunk.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightChunkDataSource : IDisposable
{
    void ProcessChunk(ChunkPoint chunkPoint, IWorldChunk chunk);
    ChunkRect ChunkRect { get; }
}
