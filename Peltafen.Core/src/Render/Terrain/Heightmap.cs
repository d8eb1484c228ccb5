/*
 * Keeps one top-surface height per block in a rectangle, plus the highest top per chunk. It
 * answers shadow-ray queries as a solid heightfield. Generate is called once per column with the
 * slice source on its topmost slice. It updates the global min/max through InterlockedEx, the
 * block cell and the chunk maximum. Both arrays are rented from the shared allocator and go back
 * only through Dispose.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

public class Heightmap : IShadowMapGenerator
{
    /// <summary>
    /// Incremented in the constructor and decremented in Dispose, so it counts instances not yet
    /// disposed, across threads.
    /// </summary>
    public static int InstanceCount;
    private readonly short[] _data;
    private readonly short[] _chunkHeightmap;
    private int _maxElevation;
    private int _minElevation;
    readonly ChunkRect _chunkRect;
    private readonly WorldMetrics _worldMetrics;


    public Heightmap(BlockRect blockRect, WorldMetrics worldMetrics)
    {
        _worldMetrics = worldMetrics;
        _chunkRect = blockRect.ToChunkRect(_worldMetrics);

        BlockRect = blockRect;
        _data = Allocator<short>.Shared.Rent(BlockRect.Width * BlockRect.Height);
        // short.MinValue marks columns never generated, so IsHit reports no hit for them, because
        // any y is greater.
        _data.AsSpan().Fill(short.MinValue);

        _chunkHeightmap = Allocator<short>.Shared.Rent(_chunkRect.Width * _chunkRect.Height);
        _chunkHeightmap.AsSpan().Fill(short.MinValue);

        // Seeded at the extremes so the first Generate call replaces both.
        _maxElevation = int.MinValue;
        _minElevation = int.MaxValue;

        Interlocked.Increment(ref InstanceCount);
    }

    public BlockRect BlockRect { get; }

    public int MaxElevation => _maxElevation;

    public int MinElevation => _minElevation;

    public void Dispose()
    {
        Allocator<short>.Shared.Return(_data);
        Allocator<short>.Shared.Return(_chunkHeightmap);

        Interlocked.Decrement(ref InstanceCount);
    }

    /// <summary>
    /// Returns 255 when y is at or below the stored top and 0 when it is above. blockStateIndex is
    /// always -1, so callers get no block model to consult. Callers check IsAvailable first,
    /// because points outside BlockRect are not guarded here.
    /// </summary>
    public byte IsHit(int x, int z, int y, out int blockStateIndex)
    {
        blockStateIndex = -1;
        var bx = x - BlockRect.X;
        var bz = z - BlockRect.Z;
        var value = _data[(bz) * BlockRect.Width + bx];
        if (y > value)
            return 0;
        return byte.MaxValue;
    }

    public bool IsAvailable(int x, int z, int y)
            => BlockRect.Contains(new BlockPoint(x, z));

    public void Generate(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter sliceBlockSource)
    {
        var topY = sliceBlockSource.Current.TopY;
        // The comparison and the new value are the same, so the maximum only ever rises; the next
        // line lowers the minimum the same way.
        InterlockedEx.InterlockedExchangeIfGreaterThan(ref _maxElevation, topY, topY);
        InterlockedEx.InterlockedExchangeIfLessThan(ref _minElevation, topY, topY);
        _data[(blockPoint.Z - BlockRect.Z) * BlockRect.Width + blockPoint.X - BlockRect.X] = topY;

        var chunkPoint = blockPoint.ToChunkPoint(_worldMetrics);
        // A ref into the chunk's cell keeps the highest top of any column in that chunk.
        ref var chunkMax = ref _chunkHeightmap[(chunkPoint.Z - _chunkRect.Z) * _chunkRect.Width + chunkPoint.X - _chunkRect.X];
        if (topY > chunkMax)
            chunkMax = topY;
    }

    public int? GetMaxElevation(ChunkPoint chunkPoint)
    {
        if (!_chunkRect.Contains(chunkPoint))
            return null;
        var elevation = _chunkHeightmap[(chunkPoint.Z - _chunkRect.Z) * _chunkRect.Width + chunkPoint.X - _chunkRect.X];
        // A chunk still holding the short.MinValue fill had no column generated, so it gives null.
        return elevation == short.MinValue ? null : elevation;
    }
}
