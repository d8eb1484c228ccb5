/*
 * Stores each column as varshort values: top Y, then alternating solid-run lengths and gap
 * lengths, ended by a 0 byte. Generate encodes a column into the chunk's writer and records its
 * offset relative to that writer. FinishChunk copies the chunk's bytes into the shared buckets and
 * rebases those offsets. IsHit works on a column only after its chunk has been finished. IsHit
 * decodes from the top downward.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Render.Terrain;

public class ShadowMap(BlockRect blockRect, WorldMetrics worldMetrics)
    : ShadowMapBase(blockRect, worldMetrics), IChunkOptimizedShadowMapGenerator
{
    /// <summary>
    /// The source must be on the column's top slice, and every slice is consumed.
    /// </summary>
    public void Generate(ShadowMapChunkContext chunkContext, BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter sliceBlockSource)
    {
        var maxElevation = sliceBlockSource.Current.TopY;

        // The plain comparisons come first, so the interlocked calls run only when the value may
        // change.
        if (maxElevation > _maxElevation)
            InterlockedEx.InterlockedExchangeIfGreaterThan(ref _maxElevation, maxElevation, maxElevation);
        if (maxElevation < _minElevation)
            InterlockedEx.InterlockedExchangeIfLessThan(ref _minElevation, maxElevation, maxElevation);

        // This is per-chunk, and FinishChunk stores it as the chunk's maximum.
        if (maxElevation > chunkContext.MaxElevation)
            chunkContext.MaxElevation = maxElevation;

        // The offset within the chunk writer; FinishChunk adds the shared-buffer position later.
        var startIndex = chunkContext.Writer.WrittenCount;
        var dataSpan = chunkContext.Writer.GetSpan(768);
        var pos = 0;

        var topY = sliceBlockSource.Current.TopY;
        dataSpan.WriteVarShort(topY, ref pos);

        var count = sliceBlockSource.Current.Count;
        while (sliceBlockSource.MoveNext())
        {
            // Example: top 70 with count 5 means the next contiguous slice would top at 65. A next
            // top of 62 gives displacement 3, so 5 and 3 are written and a new run starts at 62. A
            // displacement of 0 or less merges the slice into the current run.
            int displacement = topY - count - sliceBlockSource.Current.TopY;
            if (displacement > 0)
            {
                dataSpan.WriteVarShort(count, ref pos);
                dataSpan.WriteVarShort((short)displacement, ref pos);

                count = sliceBlockSource.Current.Count;
                topY = sliceBlockSource.Current.TopY;
            }
            else
            {
                count += sliceBlockSource.Current.Count;
            }
        }


        if (count > 0)
        {
            dataSpan.WriteVarShort(count, ref pos);
        }
        // The zero byte ends the column, and IsHit's loop stops on it.
        dataSpan[pos++] = 0;

        chunkContext.Writer.Advance(pos);


        // Store where this data starts
        var localPoint = blockPoint - (BlockVector)BlockRect.TopLeft;

        _index[localPoint.Z * BlockRect.Width + localPoint.X] = startIndex;
    }

    /// <summary>
    /// Example with the column 70, 5, 3, 4: y = 68 is in the solid top run and gives 255. y = 64
    /// falls in the 3-block gap (65 to 63) and gives 0. y = 60 falls in the 4-block run (62 to 59)
    /// and gives 255.
    /// </summary>
    public byte IsHit(int x, int z, int y, out int blockStateIndex)
    {
        blockStateIndex = -1;
        var blockRectElevationMapIndexX = x - BlockRect.X;
        var blockRectElevationMapIndexZ = z - BlockRect.Z;
        var index = _index[blockRectElevationMapIndexZ * BlockRect.Width + blockRectElevationMapIndexX];
        // -1 means the column was never generated.
        if (index < 0)
            return 0;

        // The index is a global position, so bucket = index / DataBucketSize and offset = the
        // remainder. Write keeps each chunk's bytes inside one bucket.
        var data = _data[index / DataBucketSize].AsSpan();
        // Navigate to our data within the bucket
        index %= DataBucketSize;

        // Decode run-length data
        short currentY = data.ReadVarShort(ref index);
        if (y > currentY)
            return 0;

        var count = data.ReadVarShort(ref index);
        if (y > currentY - count)
            return byte.MaxValue;

        var isGround = true;
        while (data[index] != 0)
        {
            // Subsequent runs: subtract count to go downward
            currentY -= count;
            count = data.ReadVarShort(ref index);
            if (y > currentY - count)
            {
                if (!isGround)
                    return byte.MaxValue;
                return 0;
            }

            isGround = !isGround;
        }

        return 0;
    }

    public bool IsAvailable(int x, int z, int y)
        => BlockRect.Contains(new BlockPoint(x, z));

    /// <summary>
    /// A fresh context is made per chunk. The caller passes it to FinishChunk and disposes it,
    /// because FinishChunk does not.
    /// </summary>
    public ShadowMapChunkContext BeginChunk(ChunkPoint chunkPoint)
        => new();
}
