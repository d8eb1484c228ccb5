/*
 * Shared storage for shadow maps. It holds a per-block offset index into up to 64 lazily rented
 * byte buckets, plus per-chunk maximum tops and the global min/max elevation. Subclasses encode a
 * chunk into a ShadowMapChunkContext, then call FinishChunk. FinishChunk stores the chunk maximum,
 * appends the bytes through Write and turns the chunk's block offsets into absolute positions.
 * Write reserves space under a lock and copies outside it. Dispose returns every rented array.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

public abstract class ShadowMapBase : IDisposable
{
    /// <summary>
    /// 1,048,576 bytes; with 64 buckets the total capacity is 64 buckets of this size, and one
    /// write can never exceed a bucket.
    /// </summary>
    protected const int DataBucketSize = 1024 * 1024;

    protected readonly int[] _index; // blockRectElevationMapIndexZ * blockRect.Width + blockRectElevationMapIndexX -> source block index data index
    /// <summary>
    /// Buckets are rented on first use by Write.
    /// </summary>
    protected readonly byte[][] _data = new byte[64][];
    /// <summary>
    /// The next free absolute position, changed only under _dataLengthLock.
    /// </summary>
    protected int _dataLength;
    protected readonly short[] _chunkHeightmap;
    protected readonly ChunkRect _chunkRect;
    private readonly object _dataLengthLock = new();
    public static int InstanceCount;
    protected int _maxElevation;
    protected int _minElevation;
    protected readonly WorldMetrics _worldMetrics;

    public ShadowMapBase(BlockRect blockRect, WorldMetrics worldMetrics)
    {
        BlockRect = blockRect;
        _worldMetrics = worldMetrics;
        _chunkRect = blockRect.ToChunkRect(_worldMetrics);

        _index = Allocator<int>.Shared.Rent(blockRect.Width * blockRect.Height);
        _index.AsSpan().Fill(-1);
        _chunkHeightmap = Allocator<short>.Shared.Rent(_chunkRect.Width * _chunkRect.Height);
        _chunkHeightmap.AsSpan().Fill(short.MinValue);
        _maxElevation = int.MinValue;
        _minElevation = int.MaxValue;

        Interlocked.Increment(ref InstanceCount);
    }

    public BlockRect BlockRect { get; }

    public int MaxElevation => _maxElevation;

    public int MinElevation => _minElevation;

    public void Dispose()
    {
        Allocator<int>.Shared.Return(_index);
        Allocator<short>.Shared.Return(_chunkHeightmap);

        for (var i = 0; i < _data.Length; ++i)
        {
            if (_data[i] != null)
            {
                Allocator<byte>.Shared.Return(_data[i]);
            }
        }

        Interlocked.Decrement(ref InstanceCount);
    }


    public void FinishChunk(ChunkPoint chunkPoint, ShadowMapChunkContext chunkContext)
    {
        if (chunkContext == null || !_chunkRect.Contains(chunkPoint))
            return;

        // The maximum is stored even for an empty chunk, where short.MinValue keeps
        // GetMaxElevation null.
        _chunkHeightmap[(chunkPoint.Z - _chunkRect.Top) * _chunkRect.Width + chunkPoint.X - _chunkRect.Left] = chunkContext.MaxElevation;
        if (chunkContext.Writer.WrittenCount == 0)
            return;

        // the chunk's columns were indexed relative to the chunk writer: move them into the shared buffer
        var position = Write(chunkContext.Writer.WrittenSpan);
        // Intersecting limits edge chunks to blocks inside the map. Call this once per chunk, or
        // offsets get shifted twice. Example: a column at writer offset 40, with the chunk written
        // at 2,097,152, becomes 2,097,192.
        var rect = chunkPoint.ToBlockRect(_worldMetrics).Intersect(BlockRect);
        for (var z = rect.Top; z < rect.Bottom; z++)
        for (var x = rect.Left; x < rect.Right; x++)
        {
            ref var index = ref _index[(z - BlockRect.Top) * BlockRect.Width + x - BlockRect.Left];
            if (index >= 0)
                index += position;
        }
    }

    public int? GetMaxElevation(ChunkPoint chunkPoint)
    {
        if (!_chunkRect.Contains(chunkPoint))
            return null;
        var elevation = _chunkHeightmap[(chunkPoint.Z - _chunkRect.Top) * _chunkRect.Width + chunkPoint.X - _chunkRect.Left];
        // short.MinValue means the chunk was never finished with data.
        return elevation == short.MinValue ? null : elevation;
    }

    /// <summary>
    /// Writes bytes to the bucketed buffer without crossing a bucket boundary and returns the write position.
    /// </summary>
    protected int Write(ReadOnlySpan<byte> dataToWrite)
    {
        int writePosition;
        lock (this._dataLengthLock)
        {
            // Jumps to the next bucket when the data would cross a boundary. Example: length
            // 1,048,000 plus 1,000 bytes exceeds 1,048,576, so the write starts at 1,048,576 and
            // the length becomes 1,049,576.
            if (_dataLength % DataBucketSize + dataToWrite.Length > DataBucketSize)
                _dataLength = (_dataLength / DataBucketSize + 1) * DataBucketSize;
            writePosition = _dataLength;
            _dataLength += dataToWrite.Length;
        }

        var bucketIndex = writePosition / DataBucketSize;
        var offset = writePosition % DataBucketSize;

        // Two threads may both see null here. CompareExchange installs only one array, and the
        // loser returns its rental.
        if (_data[bucketIndex] == null)
        {
            var newData = Allocator<byte>.Shared.Rent(DataBucketSize);
            if (Interlocked.CompareExchange(ref _data[bucketIndex], newData, null) != null)
            {
                Allocator<byte>.Shared.Return(newData);
            }
        }
        // The copy runs outside the lock, because reserved ranges never overlap.
        dataToWrite.CopyTo(_data[bucketIndex].AsSpan()[offset..]);
        return writePosition;
    }
}
