/*
 * Wraps one FlattenedSectionData as a pooled section whose block states are packed into 64-bit
 * words. They are read by BasicUnalignedBigEndianInt64Accessor, which takes the bit width on every
 * call instead of using an accessor chosen in Reset. Create takes an instance from the pool and
 * Reset binds the data. Queries translate packed indexes through the palettes, and Dispose drops
 * the data and returns the instance.
 */
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Minecraft.BitPackedArray;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class JavaUnalignedWorldChunkSection : IWorldChunkSection
{
    private int _isDisposed;
    private FlattenedSectionData _sectionData;

    private static readonly ObjectPool<JavaUnalignedWorldChunkSection> Pool = new DefaultObjectPool<JavaUnalignedWorldChunkSection>(new DefaultPooledObjectPolicy<JavaUnalignedWorldChunkSection>(), Environment.ProcessorCount * 64);

    public int SectionY { get; private set; }

    public bool HasBiomes { get; private set; }

    public bool HasBlockPalette => true;

    public static JavaUnalignedWorldChunkSection Create(FlattenedSectionData data)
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
        // Only the palette is checked here. The cell index comes from the section data's
        // GetBiomePaletteIndex, whereas the aligned section computes that index itself.
        if (_sectionData.BiomePalette == null)
        {
            return null;
        }

        var paletteItemIndex = _sectionData.GetBiomePaletteIndex(relX, relZ, relY);

        var paletteIndex = _sectionData.BiomePalette.Value.Array[paletteItemIndex];

        return paletteIndex;
    }

    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        if (!_sectionData.BlockLight.HasValue)
        {
            return 0;
        }

        // Two 4-bit light values share each byte, indexed Y then Z then X. For relX 3, relZ 0 and
        // relY 1 the index is 259, which is the high nibble of byte 129.
        var (i, odd) = Math.DivRem(relY << 8 | relZ << 4 | relX, 2);

        if (odd != 0)
        {
            return (byte)(_sectionData.BlockLight.Value[i] >> 4);
        }

        return (byte)(_sectionData.BlockLight.Value[i] & 0b1111);
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        // There is no zero-width check here: the width goes straight to the accessor on each
        // lookup, and missing block states fall back to palette entry 0.
        var i = relY << 8 | relZ << 4 | relX;
        var paletteIndex = _sectionData.BlockStates == null
            ? 0
            : (int)BasicUnalignedBigEndianInt64Accessor.GetItem(_sectionData.BlockStates.Value.AsSpan(),
                _sectionData.BitsPerBlock, i);

        // Returns null when the section has no block palette.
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
        // Unlike the aligned section, a single-entry palette alone does not count as having
        // biomes; packed biome data is also required.
        HasBiomes = _sectionData.BiomePalette.HasValue && _sectionData.Biomes.HasValue;

        _isDisposed = 0;
    }
}
