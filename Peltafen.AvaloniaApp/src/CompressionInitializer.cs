using Peltafen.Minecraft.Compression.Lz4;
using Peltafen.Minecraft.FileFormats.Java;

namespace Peltafen.AvaloniaApp;

public static class CompressionInitializer
{
    // Region files name their chunks' compression by number; 4 is LZ4.
    public static void InitializeCompression() => RegionCompressor.Compressors[4] = new Lz4Compressor();
}
