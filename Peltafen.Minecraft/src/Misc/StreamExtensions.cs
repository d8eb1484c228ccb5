using Peltafen.Allocation;

namespace Peltafen.Minecraft.Misc;

public static class StreamExtensions
{
    /// <summary>
    /// The buffer is shared by all callers. Its contents are never read, only overwritten.
    /// </summary>
    private static readonly byte[] NullBuffer = new byte[4 * 1024];

    /// <summary>
    /// Reads and discards specified amount of bytes across a variety of stream types
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="numBytes"></param>
    /// <exception cref="EndOfStreamException"></exception>
    public static void Skip(this Stream stream, int numBytes)
    {
        // Seekable streams move the position directly. Only the read loop below reports a
        // premature end.
        if(stream.CanSeek)
        {
            stream.Seek(numBytes, SeekOrigin.Current);
            return;
        }

        while(numBytes > 0)
        {
            var numBytesPossible = Math.Min(numBytes, NullBuffer.Length);
            var bytesRead = stream.Read(NullBuffer, 0, numBytesPossible);
            if(bytesRead <= 0) throw new EndOfStreamException();
            numBytes -= bytesRead;
        }
    }

    /// <summary>
    /// Reads the rest of the stream into pooled memory
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static IArrayPoolMemoryOwner<byte> ReadToPooledMemory(this Stream stream)
    {
        // The buffer starts at 64 KiB and doubles each time it fills (64, 128, 256 KiB). The
        // caller owns the result, which covers bytes [0, length). An empty stream gives length 0.
        var buffer = Allocator<byte>.Shared.Rent(64 * 1024);
        var length = 0;
        int bytesRead;
        while((bytesRead = stream.Read(buffer, length, buffer.Length - length)) > 0)
        {
            length += bytesRead;
            if(length < buffer.Length)
                continue;
            // The old buffer is completely full here, so copying all of it copies only valid
            // bytes.
            var larger = Allocator<byte>.Shared.Rent(buffer.Length * 2);
            buffer.AsSpan().CopyTo(larger);
            Allocator<byte>.Shared.Return(buffer);
            buffer = larger;
        }

        return Allocator<byte>.Shared.CreateOwner(buffer, 0, length);
    }
}
