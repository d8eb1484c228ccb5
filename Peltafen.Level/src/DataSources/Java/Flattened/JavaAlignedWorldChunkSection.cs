/*
 * Wraps one FlattenedSectionData as a pooled section whose block states and biomes are palette
 * indexes packed into 64-bit words. These are read through per-width accessors that Reset picks.
 * Create takes an instance from the pool and Reset binds the data. Lookups then translate a packed
 * index through the block or biome palette, and Dispose drops the data and returns the instance.
 */
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Minecraft.BitPackedArray;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class JavaAlignedWorldChunkSection : IWorldChunkSection
{
    private int _isDisposed;
    private FlattenedSectionData _sectionData;

    private static readonly ObjectPool<JavaAlignedWorldChunkSection> Pool = new DefaultObjectPool<JavaAlignedWorldChunkSection>(new DefaultPooledObjectPolicy<JavaAlignedWorldChunkSection>(), Environment.ProcessorCount * 64);

    private IBitPackedArrayAccessor _arrayAccessor;
    private IBitPackedArrayAccessor _biomeAccessor;
    private int _bitsPerBlock;

    public int SectionY { get; private set; }

    public bool HasBiomes { get; private set; }

    public bool HasBlockPalette => true;

    public static JavaAlignedWorldChunkSection Create(FlattenedSectionData data)
    {
        var s = Pool.Get();
        s.Reset(data);

        return s;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        _sectionData = null;

        Pool.Return(this);
    }

    public Span<int> GetBlockPalette()
    {
        if (_sectionData.BlockPalette == null)
        {
            return Span<int>.Empty;
        }

        return _sectionData.BlockPalette.Value.AsSpan();
    }

    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        if (!_sectionData.BiomePalette.HasValue)
        {
            return null;
        }

        // A single-entry palette answers every position without touching the packed biome data,
        // which may be absent.
        if (_sectionData.BiomePalette.Value.Count == 1)
        {
            return _sectionData.BiomePalette.Value[0];
        }

        var biomes = _sectionData.Biomes;

        if (!biomes.HasValue)
        {
            return null;
        }

        // Biomes are stored per 4x4x4 cell, 64 per section, ordered Y then Z then X. For relX 5,
        // relZ 9 and relY 14 the index is (3 << 4) | (2 << 2) | 1 = 57.
        var i = ((relY >> 2) << 4) | ((relZ >> 2) << 2) | (relX >> 2);

        var paletteIndex = _biomeAccessor.GetItem(biomes.Value.AsSpan(), i);

        return _sectionData.BiomePalette.Value.Array[paletteIndex];
    }

    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        if (!_sectionData.BlockLight.HasValue)
        {
            return 0;
        }

        // Light is four bits per block, two blocks per byte, indexed Y then Z then X. An odd index
        // uses the high nibble, so index 301 reads the high nibble of byte 150.
        var (i, odd) = Math.DivRem(relY << 8 | relZ << 4 | relX, 2);

        if (odd != 0)
        {
            return (byte)(_sectionData.BlockLight.Value[i] >> 4);
        }

        return (byte)(_sectionData.BlockLight.Value[i] & 0b1111);
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        // Zero bits per block leaves _arrayAccessor null in Reset, so no lookup is attempted.
        if (_bitsPerBlock == 0)
        {
            return null;
        }

        var i = relY << 8 | relZ << 4 | relX;

        // Without packed block states, every block takes palette entry 0.
        var paletteIndex = _sectionData.BlockStates == null ? 0 : _arrayAccessor.GetItem(_sectionData.BlockStates.Value.AsSpan(), i);

        return _sectionData.BlockPalette?.Array[paletteIndex];
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
        if (_sectionData.BiomePalette == null)
        {
            return;
        }

        writer.Write(_sectionData.BiomePalette.Value.AsSpan());
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        if (_sectionData.BlockPalette == null)
        {
            return;
        }

        writer.Write(_sectionData.BlockPalette.Value.AsSpan());
    }

    private void Reset(FlattenedSectionData data)
    {
        _sectionData = data;
        SectionY = _sectionData.Y;
        // Biomes count as present when the palette exists and either has exactly one entry or is
        // backed by packed biome data, matching the two paths in GetBiomeIndex.
        HasBiomes = _sectionData.BiomePalette.HasValue && (_sectionData.BiomePalette.Value.Count == 1 || _sectionData.Biomes.HasValue);

        // The flag is cleared here so the next Dispose after reuse goes through.
        _isDisposed = 0;
        // Accessors come from a table indexed by bit width; a width of 0 leaves them null.
        _arrayAccessor = _sectionData.BitsPerBlock == 0 ? null : BitPackedArrayAccessor.AlignedBigEndianInt64Intf[_sectionData.BitsPerBlock];
        _biomeAccessor = _sectionData.BitsPerBiome == 0 ? null : BitPackedArrayAccessor.AlignedBigEndianInt64Intf[_sectionData.BitsPerBiome];
        _bitsPerBlock = _sectionData.BitsPerBlock;
    }
}
