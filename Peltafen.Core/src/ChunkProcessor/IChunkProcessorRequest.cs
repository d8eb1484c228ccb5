/*
 * Describes one unit of chunk work: its chunk rectangle, group id, cancellation token and world
 * metrics. It also provides hooks for loader setup, preparation, per-chunk preprocessing and
 * processing, load errors and completion.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Core.ChunkProcessor;

public interface IChunkProcessorRequest : IDisposable
{
    CancellationToken CtsToken { get; }

    ChunkRect ChunkRect { get; }

    int GroupId { get; }

    void ChunkLoadError(ChunkPoint chunkPoint);

    Task DoneAsync();
    void Prepare();
    void ProcessChunk(ChunkPoint chunkPoint, IWorldChunk chunk, CancellationToken ctsToken);
    Task PreprocessChunkAsync(IWorldChunk chunk, ChunkPreprocessState state);
    void ChunkLoaderInit(ChunkLoaderOptions chunkLoaderOptions);

    WorldMetrics WorldMetrics { get; }
}
