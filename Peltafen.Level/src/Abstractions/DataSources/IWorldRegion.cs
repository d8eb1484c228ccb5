/*
 * Disposable chunk provider for a single region location, with a chunk fetch overload that takes
 * loader options.
 */
using Peltafen.Geometry;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldRegion : IChunkProvider<IWorldChunk>, IDisposable
{
    Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options, CancellationToken ctsToken);

    RegionPoint Location { get; }
}
