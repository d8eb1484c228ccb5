/*
 * Holds one world section's decoded data in pooled form: block states with a palette, legacy Anvil
 * block, add and data nibble arrays, block light, and packed biomes with their palette. Instances
 * come from a shared object pool through Create and go back through Dispose, which hands the array
 * segments back via Return and then returns the object itself. Create resets a reused instance
 * through Recycle before attaching the world metrics. The _isDisposed flag, swapped atomically,
 * makes Dispose act once and marks pooled instances that need a reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.HighPerformance.Buffers;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Geometry;
using Peltafen.Minecraft.BitPackedArray;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class FlattenedSectionData : IDisposable
{
    /// <summary>
    /// Keeps at most ProcessorCount * 64 idle instances; anything returned beyond that is dropped
    /// by the pool.
    /// </summary>
    private static readonly ObjectPool<FlattenedSectionData> Pool = new DefaultObjectPool<FlattenedSectionData>(
        new DefaultPooledObjectPolicy<FlattenedSectionData>(),
        Environment.ProcessorCount * 64);

    public ArraySegment<byte>? FlatArray;

    public int Y;
    public int BitsPerBiome;
    public int BitsPerBlock;

    public BlockStateEncoding BlockStateEncoding;
    public BlockStateLayout BlockStateLayout;
    public ArraySegment<byte>? BlockStates;
    public ArraySegment<int>? BlockPalette;

    public ArraySegment<byte>? BlockLight;

    public ArraySegment<int>? BiomePalette;
    public ArraySegment<byte>? Biomes;
    public bool HasBiomes => BiomePalette.HasValue;

    public ArraySegment<byte>? AnvilAdd;
    public ArraySegment<byte>? AnvilBlocks;
    public ArraySegment<byte>? AnvilData;

    public IBitPackedArrayAccessor? BiomeAccessor;
    public BiomeLayout BiomeLayout;

    /// <summary>
    /// 0 while in use, 1 after Dispose; Create reads it to decide whether a pooled instance needs
    /// Recycle.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// Set by Create; supplies the section dimensions used by the span overload of GetAnvilBlocks.
    /// </summary>
    private WorldMetrics _worldMetrics;

    /// <summary>
    /// True when neither a block palette nor an Anvil block array is present, or when the only
    /// palette entry is 0; any other content counts as non-empty without scanning the blocks.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            if (BlockPalette.HasValue || AnvilBlocks.HasValue)
            {
                if (BlockPalette?.Count == 1)
                {
                    return BlockPalette.Value[0] == 0;
                }
                
                return false;
            }
            
            return true;
        }
    }

    public static FlattenedSectionData Create(WorldMetrics worldMetrics)
    {
        // A freshly constructed instance has _isDisposed 0 and skips Recycle; a previously
        // disposed one has 1 and is reset first.
        var sectionData = Pool.Get();
        
        if (sectionData._isDisposed > 0)
        {
            sectionData.Recycle();
        }
        
        sectionData._worldMetrics = worldMetrics;

        return sectionData;
    }
    
    /// <summary>
    /// Faster convert of a block at index into an anvil block.
    /// </summary>
    public ushort GetAnvilBlock(int relX, int relZ, int relY)
    {
        // YZX order, 16 per axis: relX 3, relZ 2, relY 1 gives 256 + 32 + 3 = 291.
        int inx = (relY << 8) | (relZ << 4) | relX;
        return GetAnvilBlock(inx);
    }
    
    /// <summary>
    /// Faster convert of a block at index into an anvil block.
    /// </summary>
    public ushort GetAnvilBlock(int inx)
    {
        // Data and add arrays pack two nibbles per byte, so blocks 4 and 5 share byte 2.
        int aindex = inx / 2;

        // Get data, add, and block ids
        if ((inx & 1) == 0)
        {
            // Even blocks use low nibbles: data goes to bits 12-15, add to bits 8-11, the block
            // byte to bits 0-7.
            var data = ((AnvilData?[aindex] & 0x0F) << 12) ?? 0;
            var add = ((AnvilAdd?[aindex] & 0x0F) << 8) ?? 0;

            // If AnvilBlocks is null the lifted expression is null and the result is 0, even when
            // data or add nibbles exist.
            return (ushort)((data | add | AnvilBlocks?[inx]) ?? 0);
        }
        else
        {
            // odd block
            var data = (AnvilData?[aindex] >> 4 << 12) ?? 0;
            // Odd blocks use high nibbles: inx 5 with data byte 0x7A, add byte 0x10 and block byte
            // 0x23 gives 0x7123.
            var add = (AnvilAdd?[aindex] >> 4 << 8) ?? 0;

            return (ushort)((data | add | AnvilBlocks?[inx]) ?? 0);
        }
    }

    public void GetAnvilBlocks(Span<ushort> buffer)
    {
        // Fills only the first length entries; a larger buffer keeps its tail unchanged.
        var length = _worldMetrics.BlocksPerChunk * _worldMetrics.BlocksPerChunk * _worldMetrics.BlocksPerSection;

        if (buffer.Length < length)
        {
            throw new ArgumentException("Buffer is too small");
        }
        
        for (var inx = 0; inx < length; inx++)
        {
            buffer[inx] = GetAnvilBlock(inx);
        }
    }
    
    public IEnumerable<ushort> GetAnvilBlocks()
    {
        // Yields BlocksPerChunk squared times 16 ids lazily, each computed when enumerated.
        for (var inx = 0; inx < _worldMetrics.BlocksPerChunk * _worldMetrics.BlocksPerChunk * 16; inx++)
        {
            yield return GetAnvilBlock(inx);
        }
    }
    
    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        if (BiomePalette == null)
            return null;
    
        // A single-entry palette needs no packed lookup and returns the first element of the
        // backing array.
        if (BiomePalette.Value.Count == 1)
            return BiomePalette.Value.Array![0];
        
        var inx = GetBiomePaletteIndex(relX, relZ, relY);
        
        return BiomePalette.Value.Array![inx];
    }
    
    public int GetBiomePaletteIndex(int relX, int relZ, int relY)
    {
        if (_isDisposed > 0)
        {
            throw new ObjectDisposedException(nameof(FlattenedSectionData));
        }
        
        if (Biomes == null)
        {
            throw new InvalidOperationException("Biomes is null");
        }
        
        // Java stores one biome per 4x4x4 cell: x 5, z 9, y 14 gives 48 + 8 + 1 = 57. Bedrock is
        // per block in XZY order; Empty and other layouts throw.
        int inx = BiomeLayout switch
        {
            BiomeLayout.JavaSectionPalette => (relY >> 2 << 4) | (relZ >> 2 << 2) | (relX >> 2),
            BiomeLayout.BedrockSectionPalette => (relX << 8) | (relZ << 4) | (relY),
            _ => throw new InvalidOperationException()
        };
        
        // BiomeAccessor must already be assigned; it unpacks entry inx from the raw Biomes bytes.
        return BiomeAccessor!.GetItem(Biomes.Value.AsSpan(), inx);
    }
    
    private void ReturnArrays()
    {
        if (BlockPalette.HasValue)
        {
            BlockPalette.Value.Return();
        }
        
        if (BiomePalette.HasValue)
        {
            BiomePalette.Value.Return();
        }
        
        BlockPalette = null;
        BiomePalette = null;
        
        
        // Byte segments are handed back one by one only when FlatArray is unset; with it set they
        // are just cleared below.
        if (!FlatArray.HasValue)
        {
            BlockLight?.Return();
            BlockStates?.Return();
            Biomes?.Return();
            AnvilAdd?.Return();
            AnvilBlocks?.Return();
            AnvilData?.Return();
        }

        FlatArray = null;
        BlockLight = null;
        BlockStates = null;
        Biomes = null;
        AnvilAdd = null;
        AnvilBlocks = null;
        AnvilData = null;
    }

    public void Dispose()
    {
        // The atomic swap lets only the first of concurrent or repeated calls release arrays and
        // pool the object.
        if (Interlocked.Exchange(ref _isDisposed, 1) > 0)
        {
            return;
        }

        ReturnArrays();
        Pool.Return(this);
    }

    private void Recycle()
    {
        // Throws unless the instance was marked disposed, so a live object is never reset.
        if (Interlocked.Exchange(ref _isDisposed, 0) != 1)
        {
            throw new InvalidOperationException("Cannot recycle an object in use.");
        }

        Y = 0;
        BitsPerBlock = 0;
        BitsPerBiome = 0;
        BlockStateEncoding = BlockStateEncoding.UnalignedBigEndian64;
        BlockStateLayout = BlockStateLayout.Yzx;
        BiomeAccessor = null;
        BiomeLayout = BiomeLayout.Empty;
        
        ReturnArrays();
    }
}
