namespace Peltafen.Minecraft.Misc;

public static class StreamExtensions
{
    private static readonly byte[] NullBuffer = new byte[4 * 1024];

    /// <summary>
    /// Reads and discards specified amount of bytes across a variety of stream types
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="numBytes"></param>
    /// <exception cref="EndOfStreamException"></exception>
    public static void Skip(this Stream stream, int numBytes)
    {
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
}
