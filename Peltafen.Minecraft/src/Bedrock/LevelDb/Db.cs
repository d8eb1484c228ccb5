/*
 * Opening the folder reads CURRENT to find the MANIFEST and replays it for the live table files,
 * their key ranges and the log number. Each table's index is then loaded, along with every log at
 * or after that number into a dictionary keyed by content. A single-key lookup checks the log
 * entries first, then scans only tables whose range may hold the key and keeps the record with the
 * highest sequence. Prefix enumeration merges table records by sequence, overlays the log entries,
 * and drops deleted keys. Each value handed out is a fresh copy in an array rented from the shared
 * allocator.
 */
using System.IO.Compression;
using Peltafen.Allocation;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb.SStable;
using Serilog;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

/// <summary>
/// Read-only access to a LevelDB folder as Bedrock worlds keep it (db/): CURRENT names the MANIFEST, whose version edits
/// list the live table files (.ldb); the newest log holds the writes not yet in a table. The newest entry of a key wins.
/// Values are handed out in arrays rented from <see cref="Allocator{T}"/>.
/// </summary>
public class Db : IAsyncDisposable
{
    private readonly List<Table> _tables = new();
    /// <summary>
    /// The content comparer makes a later log write of a key replace an earlier one.
    /// </summary>
    private readonly Dictionary<byte[], (long Sequence, byte[]? Value)> _logEntries = new(ByteArrayComparer.Default);

    public Db(string path, ILogger logger)
    {
        // CURRENT holds the MANIFEST file name; Trim removes its line ending.
        var manifest = File.ReadAllText(Path.Combine(path, "CURRENT")).Trim();
        var logNumber = ReadManifest(Path.Combine(path, manifest), out var files);

        foreach (var (number, (smallest, largest)) in files)
        {
            // Numbers are padded to six digits, so 42 becomes 000042.ldb. If no such file exists,
            // the .sst name is used.
            var fileName = Path.Combine(path, $"{number:D6}.ldb");
            _tables.Add(new Table(File.Exists(fileName) ? fileName : Path.ChangeExtension(fileName, ".sst"), smallest, largest));
        }

        // Logs numbered below the MANIFEST's log number are skipped. The rest are applied in
        // ordinal name order, so entries from later files overwrite earlier ones.
        foreach (var log in Directory.EnumerateFiles(path, "*.log")
                     .Where(f => ulong.TryParse(Path.GetFileNameWithoutExtension(f), out var n) && n >= logNumber)
                     .OrderBy(f => f, StringComparer.Ordinal))
        {
            var memTable = MemTable.FromFile(log);
            foreach (var entry in memTable.Entries)
                _logEntries[entry.Key] = (memTable.Sequences[entry.Key], entry.Value);
        }

        logger.Debug("Opened LevelDB {Path}: {Tables} tables, {LogEntries} log entries", path, _tables.Count, _logEntries.Count);
    }

    public Task<ArraySegment<byte>?> GetEntry(ReadOnlyMemory<byte> key)
    {
        // A log hit returns at once, without consulting any table.
        if (_logEntries.TryGetValue(key.ToArray(), out var logValue))
            return Task.FromResult(Rent(logValue.Value));

        // The packed sequence field keeps the sequence number above an 8-bit type, so shifting by
        // 8 gives the sequence: 0x1F01 is sequence 31 with type 1.
        var newestSequence = -1L;
        byte[]? newest = null;
        foreach (var table in _tables.Where(t => t.MayContain(key.Span, false)))
            table.Seek(key, entry =>
            {
                if (entry.UserKey.Span.SequenceEqual(key.Span) && entry.SequenceNumber >> 8 > newestSequence)
                {
                    newestSequence = entry.SequenceNumber >> 8;
                    // A newer deletion sets newest back to null, so an older value from another
                    // table no longer wins.
                    newest = IsValue(entry) ? entry.Value.ToArray() : null;
                }
                // Only the first entry at or above the key is examined in each table. In LevelDB
                // order, records of one key run from newest to oldest, so that is the newest
                // record if the key is present.
                return false;
            });

        return Task.FromResult(Rent(newest));
    }

    public Task<Dictionary<ReadOnlyMemory<byte>, ArraySegment<byte>?>> EnumEntriesWithPrefixAsync(ReadOnlyMemory<byte> prefix, int[] validLengths) =>
        Task.FromResult(EnumNewest(prefix, validLengths).ToDictionary(e => e.Key, e => Rent(e.Value.Value), ByteMemoryComparer.Default));

    /// <summary>The sequence number of the newest record of each live key with the prefix and one of the lengths.</summary>
    public Task<Dictionary<ReadOnlyMemory<byte>, long>> EnumSequencesWithPrefixAsync(ReadOnlyMemory<byte> prefix, int[] validLengths) =>
        Task.FromResult(EnumNewest(prefix, validLengths).ToDictionary(e => e.Key, e => e.Value.Sequence, ByteMemoryComparer.Default));

    private IEnumerable<KeyValuePair<ReadOnlyMemory<byte>, (long Sequence, byte[]? Value)>> EnumNewest(ReadOnlyMemory<byte> prefix, int[] validLengths)
    {
        var newest = new Dictionary<ReadOnlyMemory<byte>, (long Sequence, byte[]? Value)>(ByteMemoryComparer.Default);
        // In prefix mode, a table also qualifies when its smallest key starts with the prefix,
        // even though that key sorts after it.
        foreach (var table in _tables.Where(t => t.MayContain(prefix.Span, true)))
            table.Seek(prefix, entry =>
            {
                // Keys are sorted, so the first key without the prefix ends the scan of this
                // table.
                if (!entry.UserKey.Span.StartsWith(prefix.Span))
                    return false;
                var sequence = entry.SequenceNumber >> 8;
                // Keys of other lengths are skipped but the scan goes on. A known key is replaced
                // only by a strictly newer record, and the key is stored as its own copy.
                if (validLengths.Contains(entry.UserKey.Length)
                    && (!newest.TryGetValue(entry.UserKey, out var known) || known.Sequence < sequence))
                    newest[entry.UserKey.ToArray()] = (sequence, IsValue(entry) ? entry.Value.ToArray() : null);
                return true;
            });

        // Log entries overwrite table results without comparing sequences.
        foreach (var (key, value) in _logEntries)
            if (key.AsSpan().StartsWith(prefix.Span) && validLengths.Contains(key.Length))
                newest[key] = value;

        // Deleted keys are removed only after the merge, so a deletion still hides older values in
        // other tables.
        return newest.Where(e => e.Value.Value != null);
    }

    /// <summary>The world and each of its dimensions dispose the one Db they share: it holds no open file, and stays readable.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// The low 8 bits of the packed field are the record type; only 1 counts as a value, and
    /// anything else is treated as absent.
    /// </summary>
    private static bool IsValue(BlockReader entry) => (entry.SequenceNumber & 0xFF) == 1;

    private static ArraySegment<byte>? Rent(byte[]? value)
    {
        if (value == null)
            return null;
        // The rented array may be longer than the value, so the segment records the exact count.
        // For example, 100 bytes in a 128-byte array gives count 100.
        var array = Allocator<byte>.Shared.Rent(value.Length);
        value.CopyTo(array, 0);
        return new ArraySegment<byte>(array, 0, value.Length);
    }

    /// <summary>Replays the version edits of a MANIFEST: the live table files with their key ranges; returns the log number.</summary>
    private static ulong ReadManifest(string fileName, out SortedDictionary<ulong, (byte[] Smallest, byte[] Largest)> files)
    {
        files = new SortedDictionary<ulong, (byte[], byte[])>();
        var logNumber = 0UL;
        using var log = new LogReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), false);
        // Each record holds tag/value pairs read until the end of the record; later records update
        // the state of earlier ones.
        while (log.GetNext(out var record))
        {
            using var reader = new BinaryReader(record!);
            while (record!.Position < record.Length)
            {
                switch ((ManifestTagType)reader.Read7BitEncodedInt())
                {
                    case ManifestTagType.Comparator:
                        reader.ReadLevelDbString();
                        break;
                    case ManifestTagType.LogNumber:
                        logNumber = (ulong)reader.Read7BitEncodedInt64();
                        break;
                    case ManifestTagType.NextFileNumber or ManifestTagType.LastSequence or ManifestTagType.PrevLogNumber:
                        reader.Read7BitEncodedInt64();
                        break;
                    case ManifestTagType.CompactPointer:
                        reader.Read7BitEncodedInt();
                        reader.ReadLevelDbByteArray();
                        break;
                    case ManifestTagType.DeletedFile:
                        // The level is read and discarded, so files are keyed by number alone.
                        reader.Read7BitEncodedInt();
                        files.Remove((ulong)reader.Read7BitEncodedInt64());
                        break;
                    case ManifestTagType.NewFile:
                        reader.Read7BitEncodedInt();
                        var number = (ulong)reader.Read7BitEncodedInt64();
                        // The file size is discarded. The smallest and largest internal keys
                        // follow it.
                        reader.Read7BitEncodedInt64();
                        files[number] = (reader.ReadLevelDbByteArray()!, reader.ReadLevelDbByteArray()!);
                        break;
                    // An unknown tag throws, because the size of its payload cannot be known.
                    case var tag:
                        throw new InvalidDataException($"Unknown MANIFEST tag {tag}");
                }
            }
        }

        return logNumber;
    }

    /// <summary>A table file (.ldb): its index block in memory, data blocks read when sought (the file opened for each read).</summary>
    private sealed class Table
    {
        private readonly string _fileName;
        private readonly byte[] _index;
        private readonly byte[] _smallest;
        private readonly byte[] _largest;

        public Table(string fileName, byte[] smallest, byte[] largest)
        {
            _fileName = fileName;
            using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                _index = ReadBlock(TableFooter.LoadFrom(file).BlockIndexHandle);
            // The 8-byte sequence-and-type trailer is cut from the internal keys, leaving user
            // keys for the range tests.
            _smallest = smallest[..^8];
            _largest = largest[..^8];
        }

        /// <summary>
        /// Take a table with smallest "ab" and largest "d". For prefix "a", largest passes, and
        /// smallest fails "&lt;= a" but starts with "a", so the table may contain it. The exact key
        /// "a" fails.
        /// </summary>
        public bool MayContain(ReadOnlySpan<byte> key, bool isPrefix) =>
            _largest.AsSpan().SequenceCompareTo(key) >= 0
            && (_smallest.AsSpan().SequenceCompareTo(key) <= 0 || isPrefix && _smallest.AsSpan().StartsWith(key));

        /// <summary>Visits the entries from the first one whose user key is not below the key, while the visitor returns true.</summary>
        public void Seek(ReadOnlyMemory<byte> key, Func<BlockReader, bool> visitor)
        {
            var index = new BlockReader(_index);
            while (index.Fetch())
            {
                // An index entry whose key sorts below the sought key covers only smaller keys, so
                // its block is skipped.
                if (index.UserKey.Span.SequenceCompareTo(key.Span) < 0)
                    continue;
                var block = new BlockReader(ReadBlock(BlockHandle.FromVarInts(index.Value)));
                // The scan continues into later blocks until the visitor returns false or the
                // index ends.
                while (block.Fetch())
                    if (block.UserKey.Span.SequenceCompareTo(key.Span) >= 0 && !visitor(block))
                        return;
            }
        }

        /// <summary>Reads a block and its trailer (compression type, checksum): stored (0), zlib (2) or raw deflate (4).</summary>
        private byte[] ReadBlock(BlockHandle handle)
        {
            // The five extra bytes are the trailer: one compression-type byte and a 4-byte
            // checksum.
            var data = new byte[handle.Size + 5];
            // The file is opened with read, write and delete sharing and closed right after this
            // one read.
            using (var file = File.OpenHandle(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                if (RandomAccess.Read(file, data, handle.Offset) != data.Length)
                    throw new EndOfStreamException($"Block at {handle.Offset} is out of {_fileName}");
            // Only the first Size bytes are the payload; the byte at Size is the compression type.
            var compressed = new MemoryStream(data, 0, (int)handle.Size);
            return data[handle.Size] switch
            {
                0 => data[..(int)handle.Size],
                2 => Inflate(new ZLibStream(compressed, CompressionMode.Decompress)),
                4 => Inflate(new DeflateStream(compressed, CompressionMode.Decompress)),
                var type => throw new InvalidDataException($"Unsupported block compression {type} in {_fileName}")
            };
        }

        private static byte[] Inflate(Stream stream)
        {
            using (stream)
            {
                var result = new MemoryStream();
                stream.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
