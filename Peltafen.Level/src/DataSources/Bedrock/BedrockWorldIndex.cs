using System.Text;
using Serilog;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Bedrock;

/// <summary>
/// What a Bedrock world's LevelDB holds: the chunks of each dimension (found by their version records),
/// the player records and the local player.
/// </summary>
public class BedrockWorldIndex
{
    /// <summary>
    /// Player records are keyed "player_&lt;uuid&gt;" or "player_server_&lt;uuid&gt;"; only this
    /// prefix is matched, and the rest of the key becomes the player id.
    /// </summary>
    private static readonly byte[] PlayerPrefix = Encoding.UTF8.GetBytes("player_");
    private static readonly byte[] LocalPlayerKey = Encoding.UTF8.GetBytes("~local_player");

    /// <summary>The dimensions in their number order: overworld, nether, end.</summary>
    public SortedDictionary<int, BedrockDimensionIndex> Dimensions { get; } = new();

    /// <summary>Player ids (the key without "player_") and their keys.</summary>
    public Dictionary<string, byte[]> PlayerKeys { get; } = new();

    public RootTag? LocalPlayer { get; private set; }

    /// <summary>
    /// Builds the index in one pass over the database. Only chunk version records mark a chunk as
    /// present. Cancellation is checked once per chunk record, not during the player or
    /// local-player reads.
    /// </summary>
    public static async Task<BedrockWorldIndex> Create(Db levelDb, ILogger logger, CancellationToken ctsToken, IProgressHandler? progressHandler = null)
    {
        var result = new BedrockWorldIndex();
        progressHandler?.ProgressText("Scanning world for chunks");

        // keys of chunk records without a sub chunk index: x, z, [dimension,] type
        var chunkEntries = await levelDb.EnumSequencesWithPrefixAsync(ReadOnlyMemory<byte>.Empty, [9, 13]).ConfigureAwait(false);
        // Key lengths are 9 and 13: a 4-byte x, a 4-byte z and a 1-byte type. The 13-byte form
        // adds a 4-byte dimension between z and type.
        foreach (var (key, sequence) in chunkEntries)
        {
            ctsToken.ThrowIfCancellationRequested();
            // Each chunk has one version record, so matching only those counts every chunk once.
            // Keys that fail to decode are skipped.
            if (ChunkKey.Decode(key.Span) is not { Type: ChunkKeyType.Version or ChunkKeyType.VersionLegacy } chunkKey)
                continue;

            // Dimensions are created on first use, so only dimensions with at least one chunk
            // appear.
            if (!result.Dimensions.TryGetValue(chunkKey.Dimension, out var dimension))
                result.Dimensions[chunkKey.Dimension] = dimension = new BedrockDimensionIndex();

            var chunk = new ChunkPoint(chunkKey.X, chunkKey.Z);
            // The record's sequence number is passed along with the chunk.
            dimension.Regions.GetOrAdd(chunk.ToRegionPoint(WorldMetrics.Minecraft), _ => new BedrockIndexRegion()).SetChunk(chunk, sequence);
        }

        // a region's hash changes with its newest chunk record, so its cached tiles are rendered again
        foreach (var region in result.Dimensions.Values.SelectMany(d => d.Regions.Values))
            region.Hash = BitConverter.GetBytes(region.LastSequence);

        // player_<uuid> and player_server_<uuid>
        var playerEntries = await levelDb.EnumEntriesWithPrefixAsync(PlayerPrefix, [PlayerPrefix.Length + 36, PlayerPrefix.Length + 43]).ConfigureAwait(false);
        // Lengths are 7 + 36 = 43 for "player_<uuid>" and 7 + 7 + 36 = 50 for
        // "player_server_<uuid>".
        foreach (var (key, value) in playerEntries)
        {
            // Only the key is needed, so the pooled value buffer is returned at once.
            Return(value);
            // Server records keep "server_" in their id, as "server_<uuid>".
            result.PlayerKeys[Encoding.UTF8.GetString(key.Span[PlayerPrefix.Length..])] = key.ToArray();
        }

        if (await levelDb.GetEntry(LocalPlayerKey).ConfigureAwait(false) is { } localPlayer)
        {
            // Bedrock stores NBT little-endian. The tag must be read before the pooled buffer is
            // returned on the next line.
            result.LocalPlayer = NbtConvert.Deserialize(localPlayer.AsMemory(), BinaryNbtFormat.LittleEndian);
            Return(localPlayer);
        }

        logger.Information("Found {Dimensions} dimensions and {Players} players", result.Dimensions.Count, result.PlayerKeys.Count);
        return result;
    }

    /// <summary>
    /// Returns the whole underlying array to the shared pool, not just the segment. Null, or a
    /// segment without an array, does nothing.
    /// </summary>
    private static void Return(ArraySegment<byte>? value)
    {
        if (value?.Array is { } array)
            Allocator<byte>.Shared.Return(array);
    }
}
