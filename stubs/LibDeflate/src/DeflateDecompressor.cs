// Stand-in for LibDeflate's DeflateDecompressor (native libdeflate binding): inflates raw deflate data with System.IO.Compression.
using System.Buffers;
using System.IO.Compression;

namespace LibDeflate;

/// <summary>
/// Inflates into output until it is full; leftover data gives DestinationTooSmall, corrupt input
/// gives InvalidData, and Dispose frees nothing.
/// </summary>
public sealed class DeflateDecompressor : IDisposable
{
    public unsafe OperationStatus Decompress(ReadOnlySpan<byte> input, Span<byte> output, out int bytesWritten)
    {
        bytesWritten = 0;
        try
        {
            fixed (byte* p = input)
            {
                using var deflate = new DeflateStream(new UnmanagedMemoryStream(p, input.Length), CompressionMode.Decompress);
                int read;
                while (bytesWritten < output.Length && (read = deflate.Read(output[bytesWritten..])) > 0)
                    bytesWritten += read;
                return bytesWritten == output.Length && deflate.ReadByte() >= 0 ? OperationStatus.DestinationTooSmall : OperationStatus.Done;
            }
        }
        catch (InvalidDataException)
        {
            return OperationStatus.InvalidData;
        }
    }

    public void Dispose()
    {
    }
}
