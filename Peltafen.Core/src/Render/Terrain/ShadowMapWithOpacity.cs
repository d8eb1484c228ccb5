/*
 * Encodes each terrain column of a block rectangle as run-length segments that carry a shadow
 * opacity byte, and looks up the opacity at a point. Generate writes one entry per column into the
 * chunk context's writer and stores the entry's start offset in _index by local position. IsHit
 * reads that entry back from _data and walks the segments downward from the column's top y until
 * one covers the requested y.
 */
using System;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

// Opacity RLE — data buffer layout:
// Per column entry: varshort(startY), then RLE segments followed by varshort(0) terminator.
// Block segment: varshort(count<<1|1), then byte(opacity).
// Air gap segment: varshort(count<<1), without an opacity byte.
// The first segment is always written; a slice without metadata gets opacity 255.
public class ShadowMapWithOpacity(BlockRect blockRect, WorldMetrics worldMetrics)
    : ShadowMapBase(blockRect, worldMetrics), IChunkOptimizedShadowMapGenerator
{
    public void Generate(
        ShadowMapChunkContext chunkContext,
        BlockPoint blockPoint,
        TerrainDbBlocksToSliceBlocksConverter sliceBlockSource)
    {
        var topY = sliceBlockSource.Current.TopY;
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

        const int bufferLength = 768;
        var buffer = chunkContext.Writer.GetSpan(bufferLength);

        var inx = 0;

        buffer.WriteVarShort(sliceBlockSource.Current.TopY, ref inx);

        // first element
        buffer.WriteVarShort((short)((sliceBlockSource.Current.Count << 1) | 1), ref inx);
        // A slice without metadata is written fully opaque, 255.
        buffer[inx++] = sliceBlockSource.Current.Metadata?.ShadowOpacity ?? byte.MaxValue;

        // This is the first y below the current slice: TopY 70 with Count 3 leaves 67, so a next
        // slice at TopY 64 needs an air segment of 3.
        var sliceLastTopY = sliceBlockSource.Current.TopY - sliceBlockSource.Current.Count;

        while (sliceBlockSource.MoveNext())
        {
            var deltaY = sliceLastTopY - sliceBlockSource.Current.TopY;
            // A slice that touches or overlaps the previous one gets no air segment.
            if (deltaY > 0)
            {
                buffer.WriteVarShort((short)(deltaY << 1), ref inx);
            }

            buffer.WriteVarShort((short)((sliceBlockSource.Current.Count << 1) | 1), ref inx);
            buffer[inx++] = sliceBlockSource.Current.Metadata?.ShadowOpacity ?? byte.MaxValue;
            sliceLastTopY = sliceBlockSource.Current.TopY - sliceBlockSource.Current.Count;
        }

        buffer[inx++] = 0;

        chunkContext.Writer.Advance(inx);
        var localPoint = blockPoint - BlockRect.TopLeft;
        // The stored offset is where this column's entry starts in the writer's output.
        _index[localPoint.Z * BlockRect.Width + localPoint.X] = offset;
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

            var deltaY = (short)(count >> 1);

            // bit 0 is clear for air gaps, which carry no opacity byte.
            var hasValue = (count & 1) != 0;

            // An opacity byte is read only for a block segment; reading one for an air gap would
            // shift every segment after it.
            var opacity = hasValue ? bufferSpan[offset++] : (byte)0;

            // An air gap that covers y returns 0. That is the same result as a missing column, a y
            // above the top, or a y below the last segment.
            if (y <= prevTopY && y > prevTopY - deltaY)
            {
                return opacity;
            }

            prevTopY -= deltaY;
        }

        return 0;
    }

    public bool IsAvailable(int x, int z, int y)
    {
        // Availability depends only on x and z lying in the rectangle.
        return BlockRect.Contains(new BlockPoint(x, z));
    }
}
