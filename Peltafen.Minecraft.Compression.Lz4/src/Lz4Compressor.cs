/*
 * Decodes a chain of LZ4 blocks into one pooled buffer. Each block has a magic prefix and a
 * 13-byte header. Output is appended block by block until a block with zero compressed length
 * appears, and the result is an owner over just the decompressed bytes. When the buffer is too
 * small it doubles and the earlier output is copied over. On any exception, the buffer currently
 * held goes back to the pool.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using K4os.Compression.LZ4;
using Peltafen.Allocation;

namespace Peltafen.Minecraft.Compression.Lz4;

// https://wiki.vg/LZ4_Compression
public class Lz4Compressor : ICompressor
{
    /// <summary>
    /// Starting rent size. It is shared by every call on this instance, and growth in one call can
    /// raise it for later calls.
    /// </summary>
    public int DecompressionBufferSize = 128*1024;
    /// <summary>
    /// The shared default only doubles while it is below this. Starting from 128K, it can go 256K,
    /// 512K, then 1024K.
    /// </summary>
    public int DecompressionBufferSizeLimit = 768*1024;
    /// <summary>
    /// Any single call throws once its doubled buffer size would exceed this.
    /// </summary>
    public int DecompressedDataMaxLength = 256*1024*1024;

    private static ReadOnlyMemory<byte> Magic = "LZ4Block"u8.ToArray();

    public IArrayPoolMemoryOwner<byte> Decompress(ReadOnlyMemory<byte> compressed)
    {
        var cs = compressed.Span; //compressed span
        int decompressedSize = 0; //how much we've decompressed so far

        int bufferSize = DecompressionBufferSize; //start with the standard default buffer size
        byte[] buffer = Allocator<byte>.Shared.Rent(bufferSize);
        try
        {
            while (true)
            {
                //read magic number
                if (!cs.StartsWith(Magic.Span))
                    throw new InvalidDataException("LZ4Block magic number is missing");

                cs = cs[Magic.Span.Length..];
                
                // Header layout: byte 0 is the token, bytes 1-4 the compressed length, 5-8 the
                // decompressed length, 9-12 the checksum, all little-endian.
                var token = cs[0];
                var compressedLength = BinaryPrimitives.ReadInt32LittleEndian(cs[1..]);
                var decompressedLength = BinaryPrimitives.ReadInt32LittleEndian(cs[5..]);

                var checksum = BinaryPrimitives.ReadInt32LittleEndian(cs[9..]);
                cs = cs[13..];

                if (compressedLength == 0)
                {
                    //0 length means stream end, use buffer in exact size of uncompressed data
                    return Allocator<byte>.Shared.CreateOwner(buffer, 0, decompressedSize);
                }

                if (compressedLength > cs.Length)
                    throw new InvalidDataException("Invalid LZ4 compressed length");

                const int CompressionMethodMask = 0xF0;
                // The high nibble of the token selects the method, and only 0x20 is accepted.
                var method = token & CompressionMethodMask;

                //verify compression method
                switch (method)
                {
                    case 0x20: // LZ4, supported
                        break;
                    default:
                        throw new InvalidDataException($"Unkown LZ4 compression method {method}");
                }

                if (decompressedSize + decompressedLength > bufferSize)
                {
                    //buffer too small, grow
                    while (decompressedSize + decompressedLength > bufferSize)
                    {
                        if (bufferSize < DecompressionBufferSizeLimit)
                            Interlocked.CompareExchange(ref DecompressionBufferSize, bufferSize*2, bufferSize);

                        bufferSize = bufferSize * 2;
                        if (bufferSize > DecompressedDataMaxLength)
                            throw new InvalidOperationException("Decompressed data size is too large");
                    }

                    var oldBuffer = buffer;
                    buffer = Allocator<byte>.Shared.Rent(bufferSize);

                    // Only the filled prefix is copied before the old buffer is returned.
                    oldBuffer.AsSpan(0, decompressedSize).CopyTo(buffer.AsSpan());
                    Allocator<byte>.Shared.Return(oldBuffer);
                }

                // Decodes into the space after earlier output, and the decoded count must match
                // the header's decompressed length.
                int result = LZ4Codec.Decode(cs[..compressedLength], buffer.AsSpan()[decompressedSize..]);

                if (result < 0 || result != decompressedLength)
                    throw new InvalidOperationException("Error decompressing LZ4 stream");


                decompressedSize += result;
                cs = cs[compressedLength..];
            }
        }
        catch
        {
            //return buffer on error
            Allocator<byte>.Shared.Return(buffer);
            throw;
        }
    }
}
