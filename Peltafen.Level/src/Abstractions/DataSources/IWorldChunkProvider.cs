/*
 * Chunk provider for world chunks that adds a fetch overload taking chunk loader options.
 */
using Peltafen.Geometry;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldChunkProvider : IChunkProvider<IWorldChunk>
{
    Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options,
        CancellationToken ctsToken);
}
