/*
 * Serves entity chunks from one region file. A chunk is read only if the file's table lists it;
 * its bytes are deserialized into a tag tree, which is turned into an entity chunk using the
 * registry. Location and bounds come from the region file's coordinates.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Java;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldEntityRegion : IWorldEntityRegion
{
    /// <summary>
    /// This is 0 while the region is live and 1 after Dispose, and it is changed atomically.
    /// </summary>
    private int _isDisposed;

    public JavaWorldEntityRegion(IReadOnlyRegionFile regionFile, IWorldRegistry registry)
    {
        RegionFile = regionFile;
        Registry = registry;
    }

    public IReadOnlyRegionFile RegionFile { get; }
    public IWorldRegistry Registry { get; }
    public ChunkRect BoundsChunkRect => Location.ToChunkRect(WorldMetrics.Minecraft);
    public RegionPoint Location => RegionFile.RegionLocation;
    public bool HasChunk(ChunkPoint chunkPoint) => RegionFile.HasChunk(chunkPoint);
    public bool HasAnyChunk(ChunkRect chunkRect) => RegionFile.HasAnyChunk(chunkRect); 

    public async Task<IWorldEntityChunk?> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        // Checking the chunk table first skips a read for chunks that are absent.
        if (!HasChunk(chunkPoint))
        {
            return null;
        }

        var chunkData = await LoadChunkData(chunkPoint, ctsToken).ConfigureAwait(false);
        if (chunkData == null)
        {
            return null;
        }
        
        return JavaWorldEntityChunk.Create(chunkPoint, chunkData, Registry);
    }

    private async Task<RootTag?> LoadChunkData(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        // The raw buffer is disposed once deserialization returns, and a null buffer yields a null
        // tag.
        using var mem = await RegionFile.GetChunkAsync(chunkPoint).ConfigureAwait(false);

        return mem == null 
            ? null 
            : NbtConvert.Deserialize(mem.Memory, Peltafen.Minecraft.Nbt.Parsers.BinaryNbtFormat.Default);
    }

    public IEnumerable<ChunkPoint> GetChunkPoints() => RegionFile.GetChunks();

    public void Dispose()
    {
        // The atomic swap lets only the first Dispose call release the region file; any later call
        // throws ObjectDisposedException.
        if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
        RegionFile.Dispose();
    }
}
