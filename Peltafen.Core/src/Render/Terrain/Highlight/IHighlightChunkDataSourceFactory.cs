/*
 * Disposable factory creating a chunk highlight data source for a chunk rectangle.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightChunkDataSourceFactory : IDisposable
{
    IHighlightChunkDataSource CreateDataSource(ChunkRect chunkRect);
}
