/*
 * Tests the region file reader and the LevelDB database reader against files built byte by byte in
 * a temporary folder that Dispose deletes. The region test puts two compressed chunk documents
 * into a four-sector buffer with WriteChunk. The database test writes one table, a MANIFEST and
 * CURRENT through WriteDbWithTable, adds a log that overwrites one key and deletes another, and
 * checks lookups, prefix listings and sequence numbers. Varint, Bytes, InternalKey, Block and
 * LogRecord produce the LevelDB encodings these files need.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Peltafen.Geometry;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.FileFormats.Java;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Serilog;

namespace Peltafen.Tests.Minecraft;

public class RegionAndDbTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mc-test").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task RegionFileGivesBackZlibAndGzipChunks()
    {
        // region (-1, 0): chunk (-31, 2) zlib-compressed in sector 2, chunk (-2, 0) gzip-compressed in sector 3
        var region = new byte[4 * 4096];
        // Header slots come from masking with 31: (-31, 2) takes local (1, 2) and (-2, 0) local
        // (30, 0); method byte 2 goes with zlib and 1 with gzip.
        WriteChunk(region, new ChunkPoint(-31, 2), 2, 2, s => new ZLibStream(s, CompressionLevel.Fastest, true), 31);
        WriteChunk(region, new ChunkPoint(-2, 0), 3, 1, s => new GZipStream(s, CompressionLevel.Fastest, true), 30);
        // The name carries the region coordinates that EnumRegions is expected to return as (-1,
        // 0).
        var fileName = Path.Combine(_folder, "r.-1.0.mca");
        await File.WriteAllBytesAsync(fileName, region);

        Assert.Equal(new[] { new RegionPoint(-1, 0) }, new RegionFolder(_folder, ".mca").EnumRegions(CancellationToken.None));
        using var file = new ReadOnlyRegionFile(new RegionPoint(-1, 0), fileName);
        // The expected order follows the header slots: slot 30 for (-2, 0) comes before slot 65
        // for (-31, 2).
        Assert.Equal(new[] { new ChunkPoint(-2, 0), new ChunkPoint(-31, 2) }, file.GetChunks());
        // (-30, 2) has an empty slot, and x 1 lies in region 0, not -1.
        Assert.False(file.HasChunk(new ChunkPoint(-30, 2)));
        Assert.False(file.HasChunk(new ChunkPoint(1, 2)));
        Assert.Null(await file.GetChunkAsync(new ChunkPoint(-30, 2)));
        foreach (var (chunk, x) in new[] { (new ChunkPoint(-31, 2), 31), (new ChunkPoint(-2, 0), 30) })
        {
            Assert.True(file.HasChunk(chunk));
            using var data = await file.GetChunkAsync(chunk);
            Assert.Equal(x, NbtConvert.Deserialize(data!.Memory, BinaryNbtFormat.Big).Find("xPos").GetAsInt());
        }
    }

    private static void WriteChunk(byte[] region, ChunkPoint chunk, int sector, byte method, Func<Stream, Stream> compress, int xPos)
    {
        var compressed = new MemoryStream();
        using (var compressor = compress(compressed))
            compressor.Write(new NbtTests.NbtWriter(true).Tag(TagType.Compound, "").Tag(TagType.Int, "xPos").Num(4, xPos).End().ToArray());
        var data = compressed.ToArray();
        // Header entry at slot * 4: sector offset in the upper 24 bits and a count of 1 sector in
        // the low byte, e.g. sector 2 gives 0x00000201.
        BinaryPrimitives.WriteInt32BigEndian(region.AsSpan(((chunk.X & 31) + (chunk.Z & 31) * 32) * 4), sector << 8 | 1);
        // The big-endian length counts the method byte as well as the data, hence + 1; the method
        // byte sits at offset 4 and the data at 5.
        BinaryPrimitives.WriteInt32BigEndian(region.AsSpan(sector * 4096), data.Length + 1);
        region[sector * 4096 + 4] = method;
        data.CopyTo(region, sector * 4096 + 5);
    }

    [Fact]
    public async Task DbReadsTablesAndTheLogWithTheNewestEntryWinning()
    {
        // table 000005.ldb (zlib data block): ka, kb, x; log 000003.log: kb overwritten, x deleted
        WriteDbWithTable(_folder, ("ka"u8.ToArray(), 1, "table-a"u8.ToArray()), ("kb"u8.ToArray(), 2, "table-b"u8.ToArray()), ("x"u8.ToArray(), 3, "table-x"u8.ToArray()));
        // The batch holds sequence 10, a count of 2, a put of kb (type 1) and a deletion of x
        // (type 0, key only).
        var batch = new MemoryStream();
        batch.Write(BitConverter.GetBytes(10UL));
        batch.Write(BitConverter.GetBytes(2U));
        batch.WriteByte(1);
        Bytes(batch, "kb"u8.ToArray());
        Bytes(batch, "log-b"u8.ToArray());
        batch.WriteByte(0);
        Bytes(batch, "x"u8.ToArray());
        // Log number 3 is the one the MANIFEST written by WriteDbWithTable names.
        await File.WriteAllBytesAsync(Path.Combine(_folder, "000003.log"), LogRecord(batch.ToArray()));

        await using var db = new Db(_folder, new LoggerConfiguration().CreateLogger());

        // ka comes from the table, kb from the newer log entry, x is null because the log deleted
        // it, and kc was never written.
        Assert.Equal("table-a", Text(await db.GetEntry("ka"u8.ToArray())));
        Assert.Equal("log-b", Text(await db.GetEntry("kb"u8.ToArray())));
        Assert.Null(await db.GetEntry("x"u8.ToArray()));
        Assert.Null(await db.GetEntry("kc"u8.ToArray()));
        var entries = await db.EnumEntriesWithPrefixAsync("k"u8.ToArray(), [2]);
        // Sorted before comparing, so the enumeration order does not matter.
        Assert.Equal(new[] { "ka=table-a", "kb=log-b" },
            entries.Select(e => Encoding.UTF8.GetString(e.Key.Span) + "=" + Text(e.Value)).Order());
        Assert.Equal(new[] { "ka=1", "kb=10" }, // a log entry's sequence number is its batch's
            (await db.EnumSequencesWithPrefixAsync("k"u8.ToArray(), [2])).Select(e => Encoding.UTF8.GetString(e.Key.Span) + "=" + e.Value).Order());
    }

    private static string? Text(ArraySegment<byte>? value) => value is { } v ? Encoding.UTF8.GetString(v) : null;

    /// <summary>
    /// The user key followed by sequence &lt;&lt; 8 | type as 8 bytes, e.g. sequence 2, type 1
    /// gives 0x201.
    /// </summary>
    private static byte[] InternalKey(byte[] key, ulong sequence, byte type) => [.. key, .. BitConverter.GetBytes(sequence << 8 | type)];

    // a LevelDB folder whose MANIFEST (log number 3) lists one table, 000005.ldb, of the entries (sorted by key)
    internal static void WriteDbWithTable(string folder, params (byte[] Key, ulong Sequence, byte[] Value)[] entries)
    {
        var table = WriteTable(entries);
        File.WriteAllBytes(Path.Combine(folder, "000005.ldb"), table);
        var edit = new MemoryStream();
        // Field 1 with the comparator name's length, 26 bytes.
        Varint(edit, 1, 26);
        edit.Write("leveldb.BytewiseComparator"u8);
        // Field 2 gives log number 3; field 7 adds a file at level 0 with number 5 and the table's
        // size, then its smallest and largest keys.
        Varint(edit, 2, 3, 7, 0, 5, (ulong)table.Length);
        // The first and last entries give the range, so entries must be passed sorted by key.
        Bytes(edit, InternalKey(entries[0].Key, entries[0].Sequence, 1));
        Bytes(edit, InternalKey(entries[^1].Key, entries[^1].Sequence, 1));
        File.WriteAllBytes(Path.Combine(folder, "MANIFEST-000002"), LogRecord(edit.ToArray()));
        // CURRENT names the MANIFEST file, followed by a newline.
        File.WriteAllText(Path.Combine(folder, "CURRENT"), "MANIFEST-000002\n");
    }

    private static void Varint(MemoryStream s, params ulong[] values)
    {
        foreach (var v in values)
        {
            var value = v;
            // Seven bits at a time, lowest first, with the high bit set while more follow: 300
            // gives AC 02.
            for (; value >= 0x80; value >>= 7)
                s.WriteByte((byte)(value | 0x80));
            s.WriteByte((byte)value);
        }
    }

    private static void Bytes(MemoryStream s, byte[] bytes)
    {
        // A varint length prefix, then the bytes.
        Varint(s, (ulong)bytes.Length);
        s.Write(bytes);
    }

    // a table: one data block (zlib), an empty meta index block, an index block, the footer
    private static byte[] WriteTable(params (byte[] Key, ulong Sequence, byte[] Value)[] entries)
    {
        var file = new MemoryStream();
        var data = new MemoryStream();
        foreach (var (key, sequence, value) in entries)
        {
            var internalKey = InternalKey(key, sequence, 1);
            // Each data block entry: shared prefix length 0, key length and value length, then the
            // full key and the value.
            Varint(data, 0, (ulong)internalKey.Length, (ulong)value.Length);
            data.Write(internalKey);
            data.Write(value);
        }
        // Restart array: one restart at offset 0, then a restart count of 1, each a 4-byte int.
        data.Write(BitConverter.GetBytes(0));
        data.Write(BitConverter.GetBytes(1));
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Fastest, true))
            z.Write(data.ToArray());
        var dataHandle = Block(file, zlib.ToArray(), 2);
        // The meta index block holds no entries, only a restart array, and stays uncompressed.
        var metaHandle = Block(file, [0, 0, 0, 0, 1, 0, 0, 0], 0);
        var index = new MemoryStream();
        // The index block's single entry maps the data block's last key to that block's handle.
        var lastKey = InternalKey(entries[^1].Key, entries[^1].Sequence, 1);
        Varint(index, 0, (ulong)lastKey.Length, (ulong)dataHandle.Length);
        index.Write(lastKey);
        index.Write(dataHandle);
        index.Write(BitConverter.GetBytes(0));
        index.Write(BitConverter.GetBytes(1));
        var indexHandle = Block(file, index.ToArray(), 0);
        // 48-byte footer: meta index handle, then index handle, zeros after them, and eight fixed
        // bytes at offset 40.
        var footer = new byte[48];
        metaHandle.CopyTo(footer, 0);
        indexHandle.CopyTo(footer, metaHandle.Length);
        new byte[] { 0x57, 0xFB, 0x80, 0x8B, 0x24, 0x75, 0x47, 0xDB }.CopyTo(footer, 40);
        file.Write(footer);
        return file.ToArray();
    }

    private static byte[] Block(MemoryStream file, byte[] contents, byte compression)
    {
        var handle = new MemoryStream();
        // The handle is the block's file offset and contents length, taken before the contents are
        // appended; each block is followed by its compression byte and four zero trailer bytes.
        Varint(handle, (ulong)file.Length, (ulong)contents.Length);
        file.Write(contents);
        file.WriteByte(compression);
        file.Write(new byte[4]);
        return handle.ToArray();
    }

    // one full record of the LevelDB log format (MANIFEST and .log): crc, length, type 1
    private static byte[] LogRecord(byte[] record) =>
        [0, 0, 0, 0, (byte)record.Length, (byte)(record.Length >> 8), 1, .. record];
}
