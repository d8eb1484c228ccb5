/*
 * Opens an existing RocksDB store read-only and reads chunk data from its "chunks" column family,
 * keyed by the chunk's X and Z as 8 bytes. ToKey and ChunkPosFromKey are inverse big-endian
 * encodings, so LoadChunk builds keys the same way EnumChunks decodes them.
 */
using System.Buffers;
using System.Security.Cryptography;
using Peltafen.Geometry;
using RocksDbSharp;

namespace Peltafen.Hytale;

public class HytaleRocksDb : IDisposable
{
    private readonly RocksDb _db;
    private readonly ColumnFamilyHandle _chunksColumn;

    public HytaleRocksDb(string path)
    {
        var dbOptions = new DbOptions();
        // With both flags off, a missing database or column family makes opening fail instead of
        // creating it.
        dbOptions.SetCreateIfMissing(false);
        dbOptions.SetCreateMissingColumnFamilies(false);

        var chunksCF = new ColumnFamilyOptions();
        chunksCF.SetCompression(Compression.Lz4);
        chunksCF.SetCompactionStyle(Compaction.Level);
        chunksCF.OptimizeLevelStyleCompaction(134217728ul);
        chunksCF.SetLevelCompactionDynamicLevelBytes(true);
        // The fixed 8-byte prefix spans the whole key that ToKey produces.
        chunksCF.SetPrefixExtractor(SliceTransform.CreateFixedPrefix(8));

        var columnFamilies = new ColumnFamilies(null);
        columnFamilies.Add("default", chunksCF);
        columnFamilies.Add("chunks", chunksCF);

        _db = RocksDb.OpenReadOnly(dbOptions, path, columnFamilies, false);
        _chunksColumn = _db.GetColumnFamily("chunks");

        using var _ = _db.NewIterator(_chunksColumn);
    }

    public void Dispose()
    {
        _db.Dispose();
    }

    
    public byte[]? LoadChunk(int x, int z)
    {
        var key = ToKey(x, z);
        var data = _db.Get(key, _chunksColumn);
        return data;
    }
    
    public IEnumerable<ChunkPoint> EnumChunks()
    {
        using var it = _db.NewIterator(_chunksColumn);
        it.SeekToFirst();

        // Yields in the store's key order, and the iterator is disposed when enumeration ends or
        // the enumerator is disposed.
        while (it.Valid())
        {
            ReadOnlySpan<byte> key = it.GetKeySpan();

            var chunkPos = ChunkPosFromKey(key);

            yield return chunkPos;
            it.Next();
        }
    }

    private ChunkPoint ChunkPosFromKey(ReadOnlySpan<byte> key)
    {
        // Reassembles big-endian bytes, e.g. FF FF FF FE gives -2, and a key shorter than 8 bytes
        // throws.
        var x = (key[0] & 0xFF) << 24 | (key[1] & 0xFF) << 16 | (key[2] & 0xFF) << 8 | key[3] & 0xFF;
        var z = (key[4] & 0xFF) << 24 | (key[5] & 0xFF) << 16 | (key[6] & 0xFF) << 8 | key[7] & 0xFF;
        
        return new ChunkPoint(x, z);
    }

    static byte[] ToKey(int x, int z)
    {
        return
        [
            (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x,
            (byte)(z >> 24), (byte)(z >> 16), (byte)(z >> 8), (byte)z
        ];
    }
}
