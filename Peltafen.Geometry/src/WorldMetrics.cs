namespace Peltafen.Geometry;

/// <summary>
/// Sizes are given as log2 shifts, so every count is a power of two. The shifts and masks in the
/// point and rect types rely on that.
/// </summary>
public abstract class WorldMetrics(int blocksPerChunkShift, int chunksPerRegionShift, int blocksPerSectionShift)
{
    public static WorldMetrics Minecraft { get; } = new MinecraftWorldMetrics();
    public static WorldMetrics Hytale { get; } = new HytaleWorldMetrics();

    internal int BlocksPerChunkShift { get; } = blocksPerChunkShift;
    internal int ChunksPerRegionShift { get; } = chunksPerRegionShift;
    /// <summary>
    /// Minecraft: 4 + 5 = 9, so 512 blocks a region. Hytale: 5 + 5 = 10, so 1024.
    /// </summary>
    internal int BlocksPerRegionShift => BlocksPerChunkShift + ChunksPerRegionShift;

    public int BlocksPerChunk => 1 << BlocksPerChunkShift;
    public int ChunksPerRegion => 1 << ChunksPerRegionShift;
    public int BlocksPerRegion => 1 << BlocksPerRegionShift;
    public int BlocksPerSection => 1 << blocksPerSectionShift;

    /// <summary>
    /// Negative Y floors: with Minecraft metrics, block -1 is in section -1 at relative Y 15.
    /// </summary>
    public int GetSection(int blockY) => blockY >> blocksPerSectionShift;
    public int GetSectionRelativeBlockY(int blockY) => blockY & (BlocksPerSection - 1);
}

/// <summary>Java and Bedrock: 16 blocks a chunk, 32 chunks a region, sections 16 high.</summary>
public class MinecraftWorldMetrics() : WorldMetrics(4, 5, 4);

/// <summary>Hytale: 32 blocks a chunk, 32 chunks a region (a .region.bin holds 1024 chunks), sections 32 high.</summary>
public class HytaleWorldMetrics() : WorldMetrics(5, 5, 5);
