/*
 * Builds a stream of LZ4 blocks in the framed layout described below and checks that Lz4Compressor
 * decompresses it back to the input. WriteBlock writes each block's header followed by its
 * compressed bytes, and an empty block marks the end of the stream.
 */
using System.Buffers.Binary;
using K4os.Compression.LZ4;
using Peltafen.Minecraft.Compression.Lz4;

namespace Peltafen.Tests.Compression;

public class Lz4CompressorTests
{
    [Fact]
    public void Lz4CompressorGivesBackWhatWasCompressed()
    {
        // 3000 bytes in a repeating pattern, split into blocks of 1000 and 2000 bytes.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 % 251)).ToArray();
        using var stream = new MemoryStream();
        foreach (var part in new[] { data[..1000], data[1000..] })
            WriteBlock(stream, part);
        WriteBlock(stream, []);

        // a small first buffer makes the compressor grow it between blocks
        var compressor = new Lz4Compressor { DecompressionBufferSize = 512 };
        using var result = compressor.Decompress(stream.ToArray());
        Assert.Equal(data, result.Memory.ToArray());
        // A buffer of 21 zero bytes, a header without the magic, must be rejected.
        Assert.Throws<InvalidDataException>(() => compressor.Decompress(new byte[21]));
    }

    // "LZ4Block", token (0x20 = LZ4), compressed length, decompressed length, checksum, data; length 0 ends the stream
    private static void WriteBlock(Stream stream, byte[] data)
    {
        var compressed = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
        // An empty block skips encoding and writes length 0, the end marker.
        var length = data.Length == 0 ? 0 : LZ4Codec.Encode(data, compressed);
        var header = new byte[21];
        "LZ4Block"u8.CopyTo(header);
        header[8] = 0x20;
        // The checksum bytes (17 to 20) stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(9), length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(13), data.Length);
        stream.Write(header);
        stream.Write(compressed, 0, length);
    }
}
