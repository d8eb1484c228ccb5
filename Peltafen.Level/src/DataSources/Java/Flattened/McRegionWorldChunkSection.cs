/*
 * Exposes one vertical slice of a legacy McRegion chunk, which has no palette, as a pooled section
 * over the shared FlattenedChunkData. SectionY is the slice index, and each lookup adds SectionY
 * times BlocksPerSection to relY to reach the chunk-wide Y. Block and light lookups then read the
 * flat chunk arrays directly, and block numbers become state indexes through the registry. Biome
 * queries return nothing, and distinct block states throw.
 */
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using System.Runtime.CompilerServices;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Java.Flattened;

// MC-region/legacy sections don't behave the same because they don't have a palette
// which requires a slightly different view of the world data than the one the palette based ones have
public class McRegionWorldChunkSection : IWorldChunkSection
{
    private int _isDisposed;
    private FlattenedChunkData _chunkData;
    private IWorldRegistry _registry;
    private WorldMetrics _worldMetrics;

    private static readonly ObjectPool<McRegionWorldChunkSection> Pool = new DefaultObjectPool<McRegionWorldChunkSection>(new DefaultPooledObjectPolicy<McRegionWorldChunkSection>(), Environment.ProcessorCount * 64);

    public static McRegionWorldChunkSection Create(FlattenedChunkData chunkData, int sectionIndex, IWorldRegistry registry, WorldMetrics worldMetrics)
    {
        var s = Pool.Get();
        s.Reset(chunkData, sectionIndex, registry);
        // This is set after Reset because the light and block lookups need it to compute the
        // chunk-wide Y.
        s._worldMetrics = worldMetrics;
        return s;
    }

    public int SectionY { get; private set; }

    public bool HasBiomes { get; private set; }

    public bool HasBlockPalette => false;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        _chunkData = null;
        Pool.Return(this);
    }

    public Span<int> GetBlockPalette()
    {
        return Span<int>.Empty;
    }

    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        return null;
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        throw new InvalidOperationException("McRegionWorldChunkSection.GetDistinctBlockStates is not supported");
    }

    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        if (!_chunkData.McrBlockLight.HasValue)
        {
            return 0;
        }

        // Legacy light is indexed X then Z then Y over a 128-block column, with two values per
        // byte. For relX 1, relZ 2 and relY 3 in section 2 with 16 blocks per section, the index
        // is 2048 | 256 | 35 = 2339, which is the high nibble of byte 1169.
        var (i, odd) = Math.DivRem(relX << 11 | relZ << 7 | relY + (SectionY * _worldMetrics.BlocksPerSection), 2);

        if (odd != 0)
        {
            return (byte)(_chunkData.McrBlockLight.Value[i] >> 4);
        }

        return (byte)(_chunkData.McrBlockLight.Value[i] & 0b1111);
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        var block = _chunkData.GetMcRegionBlock(relX, relZ, relY + (SectionY * _worldMetrics.BlocksPerSection));
        // If the map returns no state for this block number, the result is null.
        return _registry.BlockNumberMap.GetBlockState(block)?.Index;
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
    }

    private void Reset(FlattenedChunkData chunkData, int sectionIndex, IWorldRegistry registry)
    {
        _chunkData = chunkData;
        // The section index doubles as SectionY, so section i starts at block Y i *
        // BlocksPerSection.
        SectionY = sectionIndex;
        HasBiomes = false;
        _isDisposed = 0;
        _registry = registry;
    }
}
