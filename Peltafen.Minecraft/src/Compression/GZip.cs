using System.IO.Compression;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Minecraft.Misc;

namespace Peltafen.Minecraft.Compression;

/// <summary>
/// Decompresses gzip data (Java player and level files) into pooled memory.
/// </summary>
public static class GZip
{
    public static IArrayPoolMemoryOwner<byte> Decompress(ReadOnlyMemory<byte> compressed)
    {
        // The caller owns the pooled memory; the gzip stream is disposed once the data is copied
        // into it.
        using var gzip = new GZipStream(compressed.AsStream(), CompressionMode.Decompress);
        return gzip.ReadToPooledMemory();
    }
}
