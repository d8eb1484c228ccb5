/*
 * Records, per dimension, which chunks exist in each region and the highest sequence seen for each
 * region.
 */
using System.Collections;
using System.Collections.Concurrent;
using Peltafen.Geometry;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockDimensionIndex {
    public ConcurrentDictionary<RegionPoint, BedrockIndexRegion> Regions { get; set; } = new();
}

public class BedrockIndexRegion {
    private readonly object _lock = new();

    public BitArray Chunks { get; set; } = new(WorldMetrics.Minecraft.ChunksPerRegion * WorldMetrics.Minecraft.ChunksPerRegion);

    public long LastSequence { get; set; }
    public byte[]? Hash { get; set; }
    
    public void SetChunk(ChunkPoint c, long sequence) {
        var rc = c.ToRegionRelative(WorldMetrics.Minecraft);
        // The bit index is row-major within the region: z * ChunksPerRegion + x.
        var idx = rc.Z * WorldMetrics.Minecraft.ChunksPerRegion + rc.X;

        // The test runs without the lock first, so a chunk already set with an old sequence takes
        // no lock.
        if (!Chunks[idx] || sequence > LastSequence) {
            lock (_lock) {
                Chunks[idx] = true;

                if (sequence > LastSequence)
                    LastSequence = sequence;
            }
        }
    }
}
