/*
 * Loads entities for the chunks of one region of a Bedrock dimension. Whether a chunk exists comes
 * from the region's index bitmap. GetChunk checks that bitmap, then LoadChunkData gathers entity
 * NBT from a per-chunk entity entry and from actor entries reached through a digest list, and
 * BedrockWorldEntityChunk turns those records into entities.
 */
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using System.Text;
using System.Buffers;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using LevelDb = Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Geometry;
using System.Diagnostics.CodeAnalysis;


namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldEntityRegion : IWorldEntityRegion
{
    public BedrockWorldEntityRegion(RegionPoint location, LevelDb.Db levelDb, BedrockIndexRegion indexRegion, IWorldRegistry registry, int dimension)
    {
        Location = location;
        IndexRegion = indexRegion;
        Registry = registry;
        Dimension = dimension;
        LevelDb = levelDb;
        // Cached so HasAnyChunk can clip a query rectangle to this region before testing chunks.
        BoundsChunkRect = Location.ToChunkRect(WorldMetrics.Minecraft);
    }

    public BedrockIndexRegion IndexRegion { get; }
    public ChunkRect BoundsChunkRect { get; }
    public RegionPoint Location { get; }
    public LevelDb.Db LevelDb { get; }
    public IWorldRegistry Registry { get; }
    public int Dimension { get; }


    public async Task<IWorldEntityChunk> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        if (HasChunk(chunkPoint) == false)
        {
            return null;
        }
        var entityTags = await LoadChunkData(chunkPoint, ctsToken).ConfigureAwait(false);
        // Null is returned both for chunks absent from the index and for chunks with no entity
        // records, so callers never receive an empty chunk.
        if (entityTags.Count == 0)
        {
            return null;
        }

        return BedrockWorldEntityChunk.Create(chunkPoint, entityTags, Registry);
    }

    private async Task<List<RootTag>> LoadChunkData(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        var result = new List<RootTag>();
        // The per-chunk entry is keyed by position, the Entity key type and the dimension, and
        // holds a single NBT record.
        byte[] entityKey = ChunkKey.EncodePositionAndType(chunkPoint.X, chunkPoint.Z, ChunkKeyType.Entity, Dimension);
        var entityData = await LevelDb.GetEntry(entityKey).ConfigureAwait(false);
        if (entityData != null)
        {
            result.Add(NbtConvert.Deserialize(entityData.Value.AsMemory(), BinaryNbtFormat.LittleEndian));
        }

        // new entity format
        byte[] digestKey = Encoding.UTF8.GetBytes("digp").Concat(ChunkKey.EncodePosition(chunkPoint.X, chunkPoint.Z, Dimension)).ToArray();
        // The digest entry's key is the bytes of "digp" followed by the encoded position; its
        // value is a run of 8-byte digests.
        var digestData = await LevelDb.GetEntry(digestKey.AsMemory()).ConfigureAwait(false);
        if (digestData != null)
        {
            var digests = digestData.Value;
            // Each 8-byte slice, prefixed with the bytes of "actorprefix", is the key of one actor
            // record, so a 24-byte value gives three lookups; digests with no stored actor are
            // skipped.
            for (var i = 0; i < digests.Count; i += 8)
            {
                var digest = digests[i..(i + 8)];
                byte[] actorKey = Encoding.UTF8.GetBytes("actorprefix").Concat(digest).ToArray();
                var actorData = await LevelDb.GetEntry(actorKey.AsMemory()).ConfigureAwait(false);
                if (actorData != null)
                {
                    result.Add(NbtConvert.Deserialize(actorData.Value.AsMemory(), BinaryNbtFormat.LittleEndian));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The bitmap is laid out row by row in Z, at index z * N + x for N chunks per side, so
    /// relative chunk (3, 1) is at N + 3. The loops run X outermost, so results come column by
    /// column in X.
    /// </summary>
    public IEnumerable<ChunkPoint> GetChunkPoints()
    {
        var topLeft = Location.ToChunkRect(WorldMetrics.Minecraft).TopLeft;
        for (var x = 0; x < WorldMetrics.Minecraft.ChunksPerRegion; x++)
        {
            for (var z = 0; z < WorldMetrics.Minecraft.ChunksPerRegion; z++)
            {
                var i = z * WorldMetrics.Minecraft.ChunksPerRegion + x;
                if (IndexRegion.Chunks[i])
                {
                    yield return new ChunkPoint(x + topLeft.X, z + topLeft.Z);
                }
            }
        }
    }

    public bool HasChunk(ChunkPoint chunkPoint)
    {
        // Expects a chunk inside this region, since it reads the bitmap at the chunk's
        // region-relative position without a bounds check.
        var chunkPointInRegion = chunkPoint.ToRegionRelative(WorldMetrics.Minecraft);
        var i = chunkPointInRegion.Z * WorldMetrics.Minecraft.ChunksPerRegion + chunkPointInRegion.X;
        return IndexRegion.Chunks[i];
    }

    public bool HasAnyChunk(ChunkRect chunkRect)
    {
        // Clips the rectangle to this region first, so HasChunk only sees chunks inside it; Any
        // stops at the first chunk found.
        return chunkRect.Intersect(BoundsChunkRect).EnumChunksZx().Any(HasChunk);
    }

    public void Dispose()
    {
    }
}
