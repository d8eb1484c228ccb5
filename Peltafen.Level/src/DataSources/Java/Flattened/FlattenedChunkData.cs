/*
 * Holds the parsed contents of one chunk in rented buffers and reuses instances through a shared
 * object pool. Create takes an instance from the pool and resets it if it has been disposed.
 * Dispose returns the section array and byte buffers to the allocator and puts the instance back
 * in the pool. Biome lookups read the Biomes bytes according to BiomeLayout, either one byte per
 * column or big-endian 32-bit numbers. LoadSections may run once and fills gaps in the Y range
 * with nulls, which lets GetSectionByY index directly.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.HighPerformance.Buffers;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Level.DataSources.Java.Flattened;

[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "This class is pooled and is disposed when returned to the pool")]
public class FlattenedChunkData : IDisposable
{
    /// <summary>
    /// Dispose puts instances back here and Create takes them out.
    /// </summary>
    private static readonly ObjectPool<FlattenedChunkData> Pool = new DefaultObjectPool<FlattenedChunkData>(new DefaultPooledObjectPolicy<FlattenedChunkData>());

    /// <summary>
    /// Used only by GetSectionByY to turn a block Y into a section number.
    /// </summary>
    private WorldMetrics _worldMetrics;
    /// <summary>
    /// 0 while live and 1 after Dispose. It is swapped atomically so cleanup runs once, and Create
    /// checks it to decide whether to reset.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// After LoadSections, entry i holds the section whose Y is Sections[0].Y plus i, or null where
    /// that section is absent.
    /// </summary>
    public ArraySegment<FlattenedSectionData> Sections { get; private set; }

    public ArraySegment<int>?     BiomePalette;

    public BiomeLayout BiomeLayout { get; set; }

    public int?        DataVersion  { get; set; }
    public ChunkPoint  Location     { get; set; }
    public long?       LastUpdate   { get; set; }
    public long?       InhabitedTime { get; set; }

    public ArraySegment<byte>? Biomes          { get; set; }
    public ArraySegment<int>?  BiomeIndex      { get; set; }
    public short       BiomeMinY           { get; set; }
    public ArraySegment<byte>? McrBlocks       { get; set; }
    public ArraySegment<byte>? McrData         { get; set; }
    public ArraySegment<byte>? McrBlockLight   { get; set; }
    public ArraySegment<byte>? FlatMemory      { get; set; }

    public string?     Status              { get; set; }

    public static FlattenedChunkData Create(WorldMetrics worldMetrics)
    {
        var result = Pool.Get();
        // A disposed instance still carries its old scalar values, so Recycle clears them before
        // reuse.
        if (result._isDisposed != 0)
        {
            result.Recycle();
        }

        result._worldMetrics = worldMetrics;
        return result;
    }

    /// <summary>Indicates if the biomes array contains valid data</summary>
    public bool HasBiomes => BiomeLayout is not BiomeLayout.Empty;

    /// <summary>
    /// Marks each biome seen in a flag table and then yields the flagged entries in ascending
    /// order. The table is rented when enumeration starts and returned when it ends or the
    /// enumerator is disposed.
    /// </summary>
    public IEnumerable<int> GetDistinctBiomes(IBiomeNumberMap biomeNumberMap)
    {
        if (Biomes is null)
            throw new InvalidOperationException("Biomes is null");

        switch (BiomeLayout)
        {
            case BiomeLayout.FlatZxLegacy:
            {
                // Each byte of Biomes is a number from 0 to 255. Flags are indexed by that number
                // and mapped to a biome index only on output.
                var buffer = Allocator<byte>.Shared.Rent(0x100);
                try
                {
                    // Rented arrays may hold stale data, so the flags are cleared first.
                    buffer.AsSpan().Fill(0);
                    for (var i = 0; i < Biomes.Value.Count; i++)
                    {
                        buffer[Biomes.Value[i]] = 1;
                    }

                    for (var i = 0; i < 0x100; i++)
                    {
                        if (buffer[i] != 0)
                            yield return biomeNumberMap.GetBiome(i).Index;
                    }
                }
                finally
                {
                    Allocator<byte>.Shared.Return(buffer);
                }
                yield break;
            }
            case BiomeLayout.FlatZx:
            case BiomeLayout.JavaYzx:
            {
                // Flags here are indexed by biome index rather than by raw number, so the table
                // may need to grow.
                var buffer = Allocator<int>.Shared.Rent(0x100);
                try
                {
                    Span<int> span = buffer.AsSpan();
                    span.Fill(0);
                    for (var i = 0; i < Biomes.Value.Count / 4; i++)
                    {
                        var number = BinaryPrimitives.ReadInt32BigEndian(Biomes.Value.AsSpan(i * 4));
                        var biome = biomeNumberMap.GetBiome(number);
                        // For example, index 300 with a 256-long table rents at least 364 entries,
                        // zeroes everything past 256, copies the old flags and returns the old
                        // table.
                        if (biome.Index >= buffer.Length)
                        {
                            var buffer2 = buffer;
                            buffer = Allocator<int>.Shared.Rent(biome.Index + 64);
                            span = buffer.AsSpan(buffer2.Length);
                            span.Fill(0);
                            span = buffer2.AsSpan();
                            span.CopyTo(buffer);
                            Allocator<int>.Shared.Return(buffer2);
                        }
                        buffer[biome.Index] = 1;
                    }

                    // Scans the full rented length, which may exceed what was requested. Every
                    // entry was zeroed, so the extra slots stay unflagged.
                    for (var i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i] != 0)
                            yield return i;
                    }
                }
                finally
                {
                    Allocator<int>.Shared.Return(buffer);
                }
                yield break;
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// For example, with BlocksPerChunk 16, JavaYzx at Y 70 and BiomeMinY -64 gives layer 134/4 =
    /// 33, so 33*16 = 528. Adding relZ 5 (5/4*4 = 4) and relX 9 (9/4 = 2) gives int 534, which is
    /// byte offset 2136.
    /// </summary>
    public int GetBiomeNumber(int relX, int relZ, int Y)
    {
        if (Biomes is null)
            throw new InvalidOperationException("Biomes is null");

        switch (BiomeLayout)
        {
            case BiomeLayout.FlatZxLegacy:
                // One byte per column, Z-major.
                return Biomes.Value.AsSpan()[relZ * WorldMetrics.Minecraft.BlocksPerChunk + relX];
            case BiomeLayout.FlatZx:
                // One big-endian int per column, so the column index is scaled by 4 bytes.
                return BinaryPrimitives.ReadInt32BigEndian(Biomes.Value.AsSpan((relZ * WorldMetrics.Minecraft.BlocksPerChunk + relX) * 4));
            case BiomeLayout.JavaYzx:
                return BinaryPrimitives.ReadInt32BigEndian(Biomes.Value.AsSpan(((Y - BiomeMinY) / 4 * WorldMetrics.Minecraft.BlocksPerChunk / 4 * WorldMetrics.Minecraft.BlocksPerChunk / 4 + relZ / 4 * WorldMetrics.Minecraft.BlocksPerChunk / 4 + relX / 4) * 4));
            default:
                throw new InvalidOperationException();
        }
    }

    private void Recycle()
    {
        // Buffers are already nulled by Dispose. Clearing _isDisposed last arms Dispose again.
        BiomeLayout = BiomeLayout.Empty;
        DataVersion = null;
        Location = default;
        LastUpdate = null;
        InhabitedTime = null;
        BiomeMinY = 0;
        Status = null;

        _isDisposed = 0;
    }

    public void Dispose()
    {
        // A repeated Dispose returns here, so the buffers and the instance are not returned twice.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;

        if(Sections.Array is not null)
        {
            for(int i = 0; i < Sections.Count; i++)
            {
                Sections[i]?.Dispose();
            }

            // clearArray drops the section references held in the pooled array.
            Allocator<FlattenedSectionData>.Shared.Return(Sections.Array, clearArray: true);
            Sections = default;
        }

        // When FlatMemory is set, Biomes is a slice of it, so only FlatMemory is returned.
        if (FlatMemory is not null)
            FlatMemory?.Return();
        else Biomes?.Return();
        
        McrBlockLight?.Return();
        McrBlocks?.Return();
        McrData?.Return();
        BiomeIndex?.Return();
        BiomePalette?.Return();

        FlatMemory = null;
        Biomes = null;
        McrBlockLight = null;
        McrBlocks = null;
        McrData = null;
        BiomeIndex = null;
        BiomePalette = null;

        // _isDisposed stays 1 while the instance is pooled, which tells Create to call Recycle.
        Pool.Return(this);
    }

    public FlattenedSectionData? GetSectionByY(int y)
    {
        if (Sections == null! || Sections.Count == 0)
            return null;

        var gotoY = _worldMetrics.GetSection(y);
        var firstY = Sections[0].Y;

        // For example, if the first stored section has Y -4 and y falls in section 2, the index is
        // 6.
        var index = gotoY - firstY;

        if (index < 0 || index >= Sections.Count)
            return null;

        return Sections[index];
    }


    /// <summary>
    /// Requires at least one written section and throws if sections were already loaded.
    /// </summary>
    public void LoadSections(ArrayPoolBufferWriter<FlattenedSectionData> sections)
    {
        if (Sections.Count != 0)
            throw new InvalidOperationException("Sections are already set");

        ((IMemoryOwner<FlattenedSectionData>)sections).Memory.Span.Sort((a,b) => Comparer<int>.Default.Compare(a.Y,b.Y));

        // fill in missing sections
        var fromY = sections.WrittenSpan[0].Y;
        var toY = sections.WrittenSpan[sections.WrittenSpan.Length - 1].Y;
        // For example, sections with Y -4, -3 and 0 give a range of 5 with slots 2 and 3 left
        // null.
        var arr = Allocator<FlattenedSectionData>.Shared.Rent(toY - fromY + 1);

        var i = 0;
        for (var y = fromY; y <= toY; y++)
        {
            // The sorted input is consumed in step with y, so each present section lands at its
            // offset.
            if (y != sections.WrittenSpan[i].Y)
            {
                arr[y - fromY] = null;
            }
            else
            {
                arr[y - fromY] = sections.WrittenSpan[i];
                i++;
            }
        }

        // The rented array may be longer than the range. The segment limits Count to the range.
        Sections = new ArraySegment<FlattenedSectionData>(arr, 0, toY - fromY + 1);
    }


    public ushort GetMcRegionBlock(int relX, int relZ, int y)
    {
        // X is outermost and Y innermost, with Z in 4 bits and Y in 7 bits. For example, relX 1,
        // relZ 2 and y 5 give 2048 + 256 + 5 = 2309.
        int inx = (relX << 11) | (relZ << 7) | y;

        return GetMcRegionBlock(inx);
    }

    public ushort GetMcRegionBlock(int inx)
    {
        var inx2 = inx / 2; // Data[] is 4bits per block (two blocks per byte)

        int hi;
        // An even index takes the low nibble and an odd index the high nibble. The nibble becomes
        // bits 12 to 15 above the Blocks byte, so 2309 uses the high nibble of McrData[1154].
        if ((inx & 1) == 0)
        {
            // A missing McrData gives 0 here.
            hi = (McrData?[inx2] & 0xF) << 12 ?? 0;
        }
        else
        {
            hi = (McrData?[inx2] >> 4) << 12 ?? 0;
        }

        return (ushort)(hi | McrBlocks?[inx] ?? 0);
    }
}
