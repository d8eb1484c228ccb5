/*
 * Encodes each terrain column of a block rectangle as run-length segments of solid blocks and air
 * gaps, with a block state on each solid segment, and answers whether a point in a column is
 * solid. Generate walks the slice source from top to bottom and writes one column entry into the
 * chunk context's writer. It records where that entry starts in _index, by local column position,
 * and widens the shared min and max elevation. IsHit finds the entry through _index and reads it
 * back from _data. It then walks the segments downward from the column's top y until one covers
 * the requested y.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

// Blockstate RLE — data buffer layout:
// Per column entry: varshort(startY), then RLE segments followed by varshort(0) terminator.
// Each segment: varshort(count<<1|hasBlockState), optionally varint(blockState).
// Bit 0 = hasBlockState: if 0, the segment is an air gap without a block state; if 1, a block state follows.
public class ShadowMapWithBlockState(
    BlockRect blockRect,
    WorldMetrics worldMetrics,
    int waterBlockState,
    int waterTopMostBlockState,
    int lavaBlockState,
    int lavaTopMostBlockState)
    : ShadowMapBase(blockRect, worldMetrics), IChunkOptimizedShadowMapGenerator
{
    /// <summary>
    /// These are the water and lava block states, plus the states written for their top block; a
    /// negative top-most state turns that substitution off.
    /// </summary>
    private readonly int _waterBlockState = waterBlockState;
    private readonly int _waterTopMostBlockState = waterTopMostBlockState;
    private readonly int _lavaBlockState = lavaBlockState;
    private readonly int _lavaTopMostBlockState = lavaTopMostBlockState;

    public void Generate(
        ShadowMapChunkContext chunkContext,
        BlockPoint blockPoint,
        TerrainDbBlocksToSliceBlocksConverter sliceBlockSource)
    {
        var topY = sliceBlockSource.Current.TopY;
        // A plain comparison first skips the interlocked helper when the shared bound already
        // covers topY; chunkContext.MaxElevation is updated without any helper.
        if (topY > _maxElevation)
        {
            InterlockedEx.InterlockedExchangeIfGreaterThan(ref _maxElevation, topY, topY);
        }

        if (topY < _minElevation)
        {
            InterlockedEx.InterlockedExchangeIfLessThan(ref _minElevation, topY, topY);
        }

        if (topY > chunkContext.MaxElevation)
        {
            chunkContext.MaxElevation = topY;
        }

        var offset = chunkContext.Writer.WrittenCount;
        var inx = 0;

        const int bufferLength = 768;
        var buffer = chunkContext.Writer.GetSpan(bufferLength);

        buffer.WriteVarShort(sliceBlockSource.Current.TopY, ref inx);

        // True while the slice being written sits directly under an air gap. The first slice
        // counts as under air, so its top block can get the water or lava top-most state.
        var prevIsAir = true;

        // first element
        Write(
            buffer,
            sliceBlockSource.Current.BlockState ?? -1,
            sliceBlockSource.Current.Count,
            out var lastTopY);

        while (sliceBlockSource.MoveNext())
        {
            // lastTopY is the first y below the previous slice. Example: a slice at TopY 70 with
            // Count 3 covers 70..68, so lastTopY is 67. A next slice at TopY 64 gives delta 3 and
            // an air segment 3<<1 = 6 covering 67..65.
            var delta = lastTopY - sliceBlockSource.Current.TopY;
            prevIsAir = delta > 0;
            if (prevIsAir)
            {
                buffer.WriteVarShort((short)(delta << 1), ref inx);
            }

            Write(
                buffer,
                sliceBlockSource.Current.BlockState ?? -1,
                sliceBlockSource.Current.Count,
                out lastTopY);
        }

        // A single zero byte is varshort(0), the terminator IsHit stops on; every segment written
        // here has a nonzero encoding.
        buffer[inx++] = 0;

        chunkContext.Writer.Advance(inx);
        var localPoint = blockPoint - BlockRect.TopLeft;
        // The column's entry is found by its row-major index over the rectangle, Z times width
        // plus X.
        _index[localPoint.Z * BlockRect.Width + localPoint.X] = offset;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void Write(Span<byte> buffer, int blockState, int count, out int i)
        {
            // The slice's end y is taken from the full count, before the top-most split below
            // shortens it.
            i = sliceBlockSource.Current.TopY - count;

            // Directly under air, the top water or lava block is written as its own one-block
            // segment (3 = 1<<1|1) with the top-most state, and the rest keeps the plain state. A
            // one-block slice then leaves a zero-count segment encoded as 1, which IsHit passes
            // over as an empty range.
            if (prevIsAir && blockState == _waterBlockState && _waterTopMostBlockState >= 0)
            {
                buffer.WriteVarShort(3, ref inx);
                buffer.WriteVarInt(_waterTopMostBlockState, ref inx);
                count--;
            }
            else if (prevIsAir && blockState == _lavaBlockState && _lavaTopMostBlockState >= 0)
            {
                buffer.WriteVarShort(3, ref inx);
                buffer.WriteVarInt(_lavaTopMostBlockState, ref inx);
                count--;
            }

            buffer.WriteVarShort((short)(count << 1 | 1), ref inx);
            buffer.WriteVarInt(blockState, ref inx);
        }
    }

    public ShadowMapChunkContext BeginChunk(ChunkPoint chunkPoint)
    {
        return new ShadowMapChunkContext();
    }

    public byte IsHit(int x, int z, int y, out int blockStateIndex)
    {
        blockStateIndex = -1;

        var relX = x - BlockRect.X;
        var relZ = z - BlockRect.Z;
        var offset = _index[relZ * BlockRect.Width + relX];
        if (offset < 0)
        {
            return 0;
        }

        var buffer = _data[offset / DataBucketSize];
        offset %= DataBucketSize;

        var bufferSpan = buffer.AsSpan();

        // The entry's first value is the column's top y; anything above it lies outside the
        // column.
        var prevTopY = bufferSpan.ReadVarShort(ref offset);

        if (y > prevTopY)
        {
            // point is higher than the max Y
            return 0;
        }

        while (true)
        {
            var count = bufferSpan.ReadVarShort(ref offset);
            if (count == 0)
            {
                break;
            }

            // bit0 is true when the state bit is clear: an air gap with no state value, which can
            // never report a hit.
            var bit0 = (count & 1) == 0;
            var deltaY = (short)(count >> 1);

            blockStateIndex = bit0
                ? -1
                : bufferSpan.ReadVarInt(ref offset);
            // A segment of deltaY blocks covers prevTopY down to prevTopY - deltaY + 1. A hit
            // returns 255, and blockStateIndex holds that segment's state.
            if (blockStateIndex != -1 && y <= prevTopY && y > prevTopY - deltaY)
            {
                return 255;
            }

            prevTopY -= deltaY;
        }

        return 0;
    }

    /// <summary>
    /// Only the column's x and z are checked against the rectangle; y is ignored.
    /// </summary>
    public bool IsAvailable(int x, int z, int y)
    {
        return BlockRect.Contains(new BlockPoint(x, z));
    }
}
