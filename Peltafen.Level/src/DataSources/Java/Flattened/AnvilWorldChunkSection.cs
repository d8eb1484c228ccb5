/*
 * Gives pooled read access to one flattened section, turning each stored block number into a
 * registry block-state index through the registry's block number map. Create takes an instance
 * from a shared pool and binds the data and the registry to it. Dispose clears both references and
 * hands the instance back, so no member may be called after Dispose until Create hands it out
 * again. Block light comes from a nibble array, and biome calls throw. No palette is exposed, so
 * distinct block states are found by scanning every block in the section.
 */
using System;
using System.Buffers;
using System.Threading;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using BlockRegistry = Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Minecraft.BitPackedArray;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class AnvilWorldChunkSection : IWorldChunkSection
{
    private int _isDisposed;
    private IWorldRegistry? _registry; 
    private FlattenedSectionData? _sectionData;
    /// <summary>
    /// The pool keeps at most ProcessorCount * 64 returned instances.
    /// </summary>
    private static readonly ObjectPool<AnvilWorldChunkSection> Pool =
        new DefaultObjectPool<AnvilWorldChunkSection>(
            new DefaultPooledObjectPolicy<AnvilWorldChunkSection>(), Environment.ProcessorCount * 64);
    
    public static AnvilWorldChunkSection Create(FlattenedSectionData data, IWorldRegistry registry)
    {
        AnvilWorldChunkSection section = Pool.Get();
        section.Reset(data, registry);
        return section;
    }

    public void Dispose()
    {
        // The exchange lets only the first Dispose, even among concurrent ones, return the
        // instance, so it never enters the pool twice.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0) // 0 == not disposed
            return;

        _sectionData = null;
        _registry = null;
        Pool.Return(this);
    }

    public int SectionY { get; private set; }
    public bool HasBiomes => false;
    public bool HasBlockPalette => false; // not used, using abstract palettes
    
    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        // A section stored without block light reads as 0 everywhere.
        if (!_sectionData.BlockLight.HasValue)
            return 0;

        // yzx
        int dataIndex = (relY << 8) | (relZ << 4) | relX;
        // Two 4-bit values share a byte. For relY=1, relZ=2, relX=3, dataIndex is 256+32+3=291,
        // which is byte 145, and since 291 is odd the high nibble is taken.
        int byteIndex = dataIndex / 2;
        bool isNibbleHigh = (dataIndex & 1) != 0;
        return isNibbleHigh
            ? (byte)(_sectionData.BlockLight.Value[byteIndex] >> 4)
            : (byte)(_sectionData.BlockLight.Value[byteIndex] & 0x0F);
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        ushort block = _sectionData.GetAnvilBlock(relX, relZ, relY);
        // An unmapped block number gives a null block state and so a null index.
        BlockRegistry.IBlockState? blockState = _registry.BlockNumberMap.GetBlockState(block);
        return blockState?.Index;
    }

    public Span<int> GetBlockPalette() => Span<int>.Empty; // not used, using abstract palettes

    public int? GetBiomeIndex(int relX, int relZ, int relY) // not supported
    {
        throw new InvalidOperationException("Anvil section has no biomes");
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer) // not supported
    {
        throw new InvalidOperationException("Anvil section has no biomes");
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        const int bitmapSize = 16384;
        // The rented array may hold old bits and may be longer than asked for, so the whole array
        // is cleared before use.
        uint[] bitmap = Allocator<uint>.Shared.Rent(bitmapSize);
        bitmap.AsSpan().Fill(0);

        try
        {
            int totalCountInSection = WorldMetrics.Minecraft.BlocksPerChunk * WorldMetrics.Minecraft.BlocksPerChunk 
                * WorldMetrics.Minecraft.BlocksPerSection;
            
            for (int idx = 0; idx < totalCountInSection; idx++)
            {
                ushort block = _sectionData.GetAnvilBlock(idx);
                // There is one bit per block number. Block 70 sets bit 6 of word 2 (70 >> 5 = 2,
                // 70 & 31 = 6).
                bitmap[block >> 5] |= (uint)(1 << (block & 31));
            }    
        
            // The set bits are read back in ascending block-number order, so each distinct number
            // is written once.
            for (int i = 0; i < bitmapSize; i++)
            {
                uint segment = bitmap[i];
                if (segment == 0) continue;
            
                int bit = 1;
                for (int j = 0; j < 32; j++)
                {
                    if ((segment & bit) != 0)
                    {
                        ushort blockNumber = (ushort)((i << 5) | j);
                        BlockRegistry.IBlockState block = _registry.BlockNumberMap.GetBlockState(blockNumber);
                        writer.Write(block.Index);
                    }            
                    bit <<= 1;
                }
            }
        }
        finally
        {
            // The bitmap goes back to the allocator even if a lookup or a write throws.
            Allocator<uint>.Shared.Return(bitmap);
        }
    }

    private void Reset(FlattenedSectionData data, IWorldRegistry registry)
    {
        _sectionData = data;
        _registry = registry;
        SectionY = _sectionData.Y;
        // Clearing the flag lets an instance taken back out of the pool be disposed again.
        _isDisposed = 0;
    }
}
