/*
 * Adapts one HytaleIndexedStorageFile to IWorldRegion, and owns that file until Dispose. A chunk
 * request first checks the file's index. It then reads the chunk bytes, has HytaleChunkExtractor
 * fill a HytaleChunkData, and wraps the result in a HytaleWorldChunk using the shared registry.
 * Bounds and location come from the file's region coordinates under Hytale metrics.
 */
using System.Diagnostics.CodeAnalysis;
using Peltafen.Geometry;
using Peltafen.Hytale;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.DataSources.Hytale;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public class HytaleWorldRegion : IWorldRegion
{
    private int _isDisposed;

    public HytaleWorldRegion(
        HytaleIndexedStorageFile regionFile,
        IWorldRegistry registry)
    {
        RegionFile = regionFile;
        this.Registry = registry;
    }

    public HytaleIndexedStorageFile RegionFile { get; }
    public IWorldRegistry Registry { get; }
    public ChunkRect BoundsChunkRect => Location.ToChunkRect(WorldMetrics.Hytale);
    public RegionPoint Location => RegionFile.RegionLocation;

    public async Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options,
        CancellationToken ctsToken)
    {
        // The index check avoids reading from the file for chunks it does not contain.
        if (!HasChunk(chunkPoint))
            return null;

        var chunkData = await LoadChunkData(chunkPoint, options, ctsToken).ConfigureAwait(false);
        if (chunkData == null) return null;
        return HytaleWorldChunk.Create(chunkPoint, chunkData, Registry);
    }

    private async Task<HytaleChunkData?> LoadChunkData(ChunkPoint chunkPoint, ChunkLoaderOptions options,
        CancellationToken ctsToken)
    {
        // The buffer is disposed as soon as this method returns, right after extraction.
        using var data = await RegionFile.GetChunkAsync(chunkPoint).ConfigureAwait(false);
        if (data == null)
            return null;
        var chunkData = new HytaleChunkData
        {
            Location = chunkPoint
        };
        HytaleChunkExtractor.ExtractChunkData(data.ArraySegment, chunkData, Registry);
        return chunkData;
    }

    public bool HasChunk(ChunkPoint chunkPoint)
    {
        return RegionFile.HasChunk(chunkPoint);
    }

    public bool HasAnyChunk(ChunkRect chunkRect)
    {
        return RegionFile.HasAnyChunk(chunkRect);
    }

    public Task<IWorldChunk?> GetChunk(
        ChunkPoint chunkPoint, CancellationToken ctsToken) 
        => GetChunk(chunkPoint, ChunkLoaderOptions.Default, ctsToken);

    public IEnumerable<ChunkPoint> GetChunkPoints()
    {
        return RegionFile.GetChunks();
    }

    public void Dispose()
    {
        // Unlike the pooled section, a second Dispose throws instead of doing nothing, and the
        // file is disposed only once.
        if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0)
            throw new ObjectDisposedException(GetType().FullName);
        RegionFile.Dispose();
    }
}
