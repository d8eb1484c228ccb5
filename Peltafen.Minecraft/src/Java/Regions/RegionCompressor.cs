using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using Microsoft.Extensions.ObjectPool;
using CommunityToolkit.HighPerformance;
using LibDeflate;
using Peltafen.Allocation;

namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// Provides methods for compressing and decompressing region file data.
/// </summary>
public static class RegionCompressor
{
    /// <summary>
    /// The object pool provider used to manage object pools.
    /// </summary>
    public static ObjectPoolProvider ObjectPoolProvider = new DefaultObjectPoolProvider();

    /// <summary>
    /// The default buffer size used for decompression.
    /// </summary>
    public static int DecompressionBufferSize = 64 * 1024; // 64K

    /// <summary>
    /// The object pool for decompressors.
    /// </summary>
    public static ObjectPool<DeflateDecompressor> DecompressorPool =
        ObjectPoolProvider.Create(new DefaultPooledObjectPolicy<DeflateDecompressor>());

    /// <summary>
    /// Decompressors of further compression methods by method number (LZ4 is 4), registered by their assemblies.
    /// </summary>
    public static ConcurrentDictionary<int, ICompressor> Compressors { get; } = new();

    static RegionCompressor()
    {
        // The pool holds at most one inflater per processor.
        InflaterPool = new DefaultObjectPool<ICSharpCode.SharpZipLib.Zip.Compression.Inflater>(new Inflater.InflaterObjectPoolPolicy(), Environment.ProcessorCount);
    }

    /// <summary>
    /// Gets the object pool for inflaters.
    /// </summary>
    public static ObjectPool<ICSharpCode.SharpZipLib.Zip.Compression.Inflater> InflaterPool { get; }

    /// <summary>
    /// Gets a decompressed stream from the compressed data.
    /// </summary>
    /// <param name="compressedData">The compressed data.</param>
    /// <returns>The decompressed stream.</returns>
    public static Stream GetDecompressedStream(IMemoryOwner<byte> compressedData)
    {
        // The header is a 4-byte big-endian length, counting the method byte and the data, then a
        // 1-byte method.
        if(compressedData.Memory.Length <= 5)
            throw new InvalidDataException(
                "Invalid chunk format: length is less than 5 bytes");

        var chunkLength =
            BinaryPrimitives.ReadInt32BigEndian(compressedData.Memory.Span);

        // The length cannot exceed the bytes that follow the length field.
        if(chunkLength > compressedData.Memory.Length - 4 || chunkLength < 0)
            throw new InvalidDataException($"Invalid chunk length {chunkLength})");

        var compressionMethod = compressedData.Memory.Span[4];

        switch(compressionMethod)
        {
            case 1: // Gzip
            {
                // The stream spans the whole buffer and is positioned past the 5-byte header.
                var stream = compressedData.AsStream();
                stream
                    .Seek(5, SeekOrigin
                        .Begin); // Skip the length + compression method header
                return new GZipInputStream(stream);
            }
            case 2: // Zlib
                var currentBufferSize = DecompressionBufferSize;
                var buffer = MemoryPool<byte>.Shared.Rent(currentBufferSize);
                var headerLength =
                    7; // 4 bytes for length + 1 byte for compression method + 2 bytes for zlib header
                // Passes the raw deflate body. With a length of 100, the data runs from byte 5 to
                // 103, and the slice covers bytes 7 to 99, leaving out the 4-byte zlib checksum at
                // the end.
                var inputSize = chunkLength - headerLength;
                var input = compressedData.Memory.Span.Slice(headerLength, inputSize);
                int written;
                // Only a too-small destination retries, with double the size; corrupt data throws.
                while(!TryDecompress(input, buffer.Memory.Span,
                          out written))
                {
                    // Destination buffer is too small, retry with a larger buffer
                    buffer.Dispose();
                    // Raises the shared starting size only if no other thread changed it first.
                    Interlocked.CompareExchange(ref DecompressionBufferSize,
                        currentBufferSize * 2,
                        currentBufferSize); // Race condition is ok, it will just be slightly smaller than it should be 
                    currentBufferSize *= 2;
                    buffer = MemoryPool<byte>.Shared.Rent(currentBufferSize);
                }

                // Sliced to the written length so the stream ends at the decompressed data; the
                // rented buffer is released with the stream.
                return new SlicedMemoryOwner(buffer, written).AsStream();

            case 3: // Uncompressed
            {
                // chunkLength + 4 bytes cover the header and the data; the stream starts past the
                // 5-byte header.
                var stream = new SlicedMemoryOwner(compressedData, chunkLength + 4).AsStream();
                stream.Seek(5, SeekOrigin.Begin);
                return stream;
            }
            // Method 4 is accepted only once a decompressor is registered; otherwise it falls to
            // the default case and throws.
            case 4 when Compressors.TryGetValue(compressionMethod, out var compressor): // LZ4
                // The data after the method byte: chunkLength - 1 bytes from offset 5.
                return compressor.Decompress(compressedData.Memory.Slice(5, chunkLength - 1)).AsStream();

            default:
                throw new InvalidDataException(
                    $"Unknown compression method ({compressionMethod})");
        }
    }

    /// <summary>
    /// Tries to decompress the input data into the output buffer.
    /// </summary>
    /// <param name="input">The input data to decompress.</param>
    /// <param name="output">The output buffer to store the decompressed data.</param>
    /// <param name="bytesWritten">The number of bytes written to the output buffer.</param>
    /// <returns><c>true</c> if decompression succeeded; otherwise, <c>false</c>.</returns>
    /// <exception cref="InvalidDataException">Thrown if there is an error during decompression.</exception>
    private static bool TryDecompress(Span<byte> input, Span<byte> output,
        out int bytesWritten)
    {
        var decompressor = DecompressorPool.Get();
        var result = decompressor.Decompress(input, output, out bytesWritten);
        // Returned to the pool before the status is checked, so an error status still gives it
        // back.
        DecompressorPool.Return(decompressor);

        switch(result)
        {
            case OperationStatus.Done:
                return true;
            case OperationStatus.DestinationTooSmall:
                return false;
            default:
                throw new InvalidDataException("Chunk decompression error");
        }
    }

    /// <summary>
    /// Exposes the first length bytes; disposing releases the whole underlying owner.
    /// </summary>
    private sealed class SlicedMemoryOwner(IMemoryOwner<byte> owner, int length) : IMemoryOwner<byte>
    {
        public Memory<byte> Memory => owner.Memory.Slice(0, length);

        public void Dispose() => owner.Dispose();
    }
}
