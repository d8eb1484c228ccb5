/*
 * Gives pooled read access to a section that carries its own palettes. Block and biome lookups
 * read a palette index and then return the palette entry at that index. Create takes an instance
 * from a shared pool, and Reset binds the data, works out HasBiomes and picks a bit-packed reader
 * sized to the section's bits per block. Distinct-value queries write the palettes out as they
 * are.
 */
using System;
using System.Buffers;
using System.Threading;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.BitPackedArray;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class BedrockWorldChunkSection : IWorldChunkSection
{
    private int _isDisposed;
    private FlattenedSectionData? _sectionData;
    private IndexedAlignedLittleEndianInt32Accessor? _blockArrayAccessor;
    
    private static readonly 
        ObjectPool<BedrockWorldChunkSection> Pool = 
            new DefaultObjectPool<BedrockWorldChunkSection>(
                new DefaultPooledObjectPolicy<BedrockWorldChunkSection>(), Environment.ProcessorCount * 64);
    
    public static BedrockWorldChunkSection Create(FlattenedSectionData data)
    {
        BedrockWorldChunkSection section = Pool.Get();
        section.Reset(data);
        return section;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0) // 0 == not disposed
            return;

        _sectionData = null;
        Pool.Return(this);
    }

    public int SectionY { get; private set; }
    public bool HasBiomes { get; private set; }
    public bool HasBlockPalette => true;

    /// <summary>
    /// A missing palette gives an empty span.
    /// </summary>
    public Span<int> GetBlockPalette() 
        => _sectionData.BlockPalette.HasValue ? _sectionData.BlockPalette.Value.AsSpan() : Span<int>.Empty;
    
    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        // With no biome palette the result is null.
        int? block = _sectionData.BiomePalette?.Array[_sectionData.GetBiomePaletteIndex(relX, relZ, relY)];
        return block;
    }

    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        return 0;
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        // The index is x-major, relX << 8 | relZ << 4 | relY, so relX=1, relZ=2, relY=3 gives
        // 256+32+3=291.
        int idx = relX << 8 | relZ << 4 | relY;
        // With no block-state array every position uses palette entry 0.
        int iBlock = _sectionData.BlockStates.HasValue 
            ? _blockArrayAccessor.GetItem(_sectionData.BlockStates.Value.AsSpan(), idx) : 0;
        // A missing block palette gives null.
        int? block = _sectionData.BlockPalette?.Array[iBlock];
        return block;
    }
   
    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
        if (!(_sectionData.BiomePalette.HasValue)) 
            return;

        writer.Write(_sectionData.BiomePalette.Value.AsSpan());
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        if (!(_sectionData.BlockPalette.HasValue))
            return;
        
        writer.Write(_sectionData.BlockPalette.Value.AsSpan());
    }

    private void Reset(FlattenedSectionData data)
    {
        _sectionData = data;
        SectionY = _sectionData.Y;
        HasBiomes = _sectionData.BiomePalette is not null && _sectionData.Biomes is not null;
        _isDisposed = 0;
        // The accessor table is indexed by bit width. A width of 0 leaves no accessor.
        _blockArrayAccessor = _sectionData.BitsPerBlock == 0
            ? null
            : BitPackedArrayAccessor.IndexedLittleEndianInt32[_sectionData.BitsPerBlock];

    }
}
