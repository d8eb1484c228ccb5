using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

public abstract class ShadowMapBase : IDisposable
{
    protected const int DataBucketSize = 1024 * 1024;

    protected readonly int[] _index; // blockRectElevationMapIndexZ * blockRect.Width + blockRectElevationMapIndexX -> source block index data index
    protected readonly byte[][] _data = new byte[64][];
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


    /// <summary>
    /// Writes bytes to the bucketed buffer without crossing a bucket boundary and returns the write position.
    /// </summary>
    protected int Write(ReadOnlySpan<byte> dataToWrite)
    {
        int writePosition;
        lock (this._dataLengthLock)
        {
            if (_dataLength % DataBucketSize + dataToWrite.Length > DataBucketSize)
                _dataLength = (_dataLength / DataBucketSize + 1) * DataBucketSize;
            writePosition = _dataLength;
            _dataLength += dataToWrite.Length;
        }

        var bucketIndex = writePosition / DataBucketSize;
        var offset = writePosition % DataBucketSize;

        if (_data[bucketIndex] == null)
        {
            var newData = Allocator<byte>.Shared.Rent(DataBucketSize);
            if (Interlocked.CompareExchange(ref _data[bucketIndex], newData, null) != null)
            {
                Allocator<byte>.Shared.Return(newData);
            }
        }
        dataToWrite.CopyTo(_data[bucketIndex].AsSpan()[offset..]);
        return writePosition;
    }
}
