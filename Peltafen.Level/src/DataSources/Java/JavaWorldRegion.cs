/*
 * Serves the chunks of one region by pairing a read-only region file with the world registry and a
 * default block-state resolver. A chunk request checks the region file's index, reads that chunk's
 * bytes, parses them as binary NBT, and extracts flattened chunk data using the block and biome
 * registries. That data is then wrapped into a chunk object with Minecraft world metrics and the
 * Java world type.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Java;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Registry;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldRegion : IWorldRegion
{
    private int _isDisposed;

    public JavaWorldRegion(IReadOnlyRegionFile regionFile, IWorldRegistry registry, IDefaultBlockStateResolver defaultBlockStateResolver)
    {
        RegionFile = regionFile;
        this.Registry = registry;
        this.DefaultBlockStateResolver = defaultBlockStateResolver;
    }
    
    public IDefaultBlockStateResolver DefaultBlockStateResolver { get; }

    public IReadOnlyRegionFile RegionFile { get; }
    public IWorldRegistry Registry { get; }

    public ChunkRect BoundsChunkRect => Location.ToChunkRect(WorldMetrics.Minecraft);

    public RegionPoint Location => RegionFile.RegionLocation;

    public async Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options, CancellationToken ctsToken)
    {
        // An index check first avoids reading and parsing for chunks the region file does not
        // hold.
        if (!HasChunk(chunkPoint))
            return null;

        var data = await LoadChunkData(chunkPoint, options, ctsToken).ConfigureAwait(false);

        // Null data means the region file returned no buffer for this chunk.
        if (data == null)
            return null;

        return FlattenedWorldChunk.Create(chunkPoint, data, Registry, WorldMetrics.Minecraft, WorldType.Java);
    }

    public bool HasChunk(ChunkPoint chunkPoint)
    {
        return RegionFile.HasChunk(chunkPoint);
    }

    public bool HasAnyChunk(ChunkRect chunkRect)
    {
        return RegionFile.HasAnyChunk(chunkRect);
    }

    /// <summary>
    /// Same as the overload above with default loader options.
    /// </summary>
    public Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        return GetChunk(chunkPoint, ChunkLoaderOptions.Default, ctsToken);
    }

    public IEnumerable<ChunkPoint> GetChunkPoints()
    {
        return RegionFile.GetChunks();
    }

    public void Dispose()
    {
        // The atomic flag lets only the first call release the region file; any later call throws
        // ObjectDisposedException.
        if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0)
            throw new ObjectDisposedException(GetType().FullName);

        RegionFile.Dispose();
    }

    private async Task<FlattenedChunkData?> LoadChunkData(ChunkPoint chunkPoint, ChunkLoaderOptions options, CancellationToken ctsToken)
    {
        // The chunk buffer and the parser built on it are both disposed when this method returns,
        // after the extractor has produced its result.
        using var r = await RegionFile.GetChunkAsync(chunkPoint).ConfigureAwait(false);

        if (r == null)
            return null;

        using var chunkParser = new BinaryNbtMemoryParserOwner(r.Memory, BinaryNbtFormat.BinaryNbt);

        return FlattenedChunkExtractor.Load(chunkParser.Parser, chunkPoint, Registry.BlockRegistry, Registry.BiomeRegistry, DefaultBlockStateResolver, options, WorldMetrics.Minecraft);
    }
}
