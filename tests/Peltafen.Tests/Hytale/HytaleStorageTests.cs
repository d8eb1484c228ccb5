using System.Buffers.Binary;
using System.Text;
using Peltafen.Geometry;
using Peltafen.Hytale;

namespace Peltafen.Tests.Hytale;

public class HytaleStorageTests
{
    // header (magic, version 1, blob count, segment size), blob -> first segment table (1-based, 0 = none),
    // then segments; a blob is [source length][compressed length][zstd data], all ints big endian
    private static byte[] RegionFile(int blobIndex, byte[] payload)
    {
        const int blobCount = 1024, segmentSize = 64;
        var compressed = new ZstdSharp.Compressor().Wrap(payload).ToArray();
        var file = new byte[32 + blobCount * 4 + segmentSize * 2 + 8 + compressed.Length];
        "HytaleIndexedStorage"u8.CopyTo(file);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(20), 1);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(24), blobCount);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(28), segmentSize);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(32 + blobIndex * 4), 3);
        var blob = 32 + blobCount * 4 + 2 * segmentSize;
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(blob), payload.Length);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(blob + 4), compressed.Length);
        compressed.CopyTo(file, blob + 8);
        return file;
    }

    [Fact]
    public async Task IndexedStorageFileReadsChunkOfNegativeRegion()
    {
        var payload = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("chunk column ", 50)));
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.-1.0.region.bin");
        // chunk (-1, 5) sits at x 31, z 5 of region (-1, 0): blob 5 * 32 + 31
        await File.WriteAllBytesAsync(path, RegionFile(5 * 32 + 31, payload));
        try
        {
            using var file = await HytaleIndexedStorageFile.OpenRead(path, new RegionPoint(-1, 0));
            using var chunk = await file.GetChunkAsync(new ChunkPoint(-1, 5));
            Assert.Equal(payload, chunk!.Memory.ToArray());
            Assert.Null(await file.GetChunkAsync(new ChunkPoint(-2, 5)));
            Assert.False(file.HasChunk(new ChunkPoint(0, 5)));
            Assert.Equal([new ChunkPoint(-1, 5)], file.GetChunks());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
