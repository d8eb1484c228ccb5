/*
 * Chunk data source variant yielding a 64-bit integer value per chunk point.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightChunkInt64DataSource : IHighlightChunkDataSource
{
    long GetValue(ChunkPoint chunkPoint);
}
