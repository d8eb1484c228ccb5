/*
 * Presents one chunk's decoded data as an IWorldChunk, using instances drawn from a shared pool.
 * Create clears a disposed instance and then calls Reset. Reset stores the data and derives MinY
 * and MaxY from the first and last section's Y. It also wraps each non-null section in a
 * HytaleWorldChunkSection kept in a rented array. Dispose acts once: it disposes those sections,
 * returns the array, disposes the chunk data and gives the instance back to the pool. Tints are
 * read from a bit-packed array of 10-bit palette indexes.
 */
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using CommunityToolkit.HighPerformance;
using System.Buffers.Binary;
using System.Linq;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Hytale;

public class HytaleWorldChunk : IWorldChunk, IDisposable
{
    /// <summary>
    /// The rented array may be longer than needed. _sectionCount is how many slots were filled, and
    /// Sections exposes only those.
    /// </summary>
    private IWorldChunkSection[]? _sections;
    private int _sectionCount;

    #region ObjectPool

    private int _isDisposed = 0;
    private static readonly ObjectPool<HytaleWorldChunk> Pool =
        new DefaultObjectPool<HytaleWorldChunk>(policy: new DefaultPooledObjectPolicy<HytaleWorldChunk>());

    public static HytaleWorldChunk Create(ChunkPoint chunkPoint, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        var hytaleWorldChunk = Pool.Get();

        if (hytaleWorldChunk._isDisposed == 1)
        {
            hytaleWorldChunk.Recycle();
        }

        // Reset always runs after any Recycle, so every Create rebinds the chunk data, registry
        // and sections.
        hytaleWorldChunk.Reset(chunkPoint, chunkData, registry);
        return hytaleWorldChunk;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;

        if (_sections is not null)
        {
            // Iterating Sections instead of _sections touches only filled slots, never the unused
            // tail of the rented array.
            foreach (var section in Sections)
            {
                section.Dispose();
            }

            // Zeroing is requested so the next renter of this array does not see this chunk's
            // section references.
            Allocator<IWorldChunkSection>.Shared.Return(_sections, zeroArray: true);
            _sections = null;
            _sectionCount = 0;
        }

        // Sections is set to Empty even when no array was rented, so a disposed chunk exposes no
        // sections.
        Sections = ArraySegment<IWorldChunkSection>.Empty;

        if (ChunkData is not null)
        {
            ChunkData?.Dispose();
            ChunkData = null;
        }

        Registry = null;
        Pool.Return(this);
    }
    public uint GetTint(int relX, int relZ)
    {
        // Without a palette the tint is 0. A one-entry palette is returned directly without
        // reading TintData.
        if (!ChunkData.TintPalette.HasValue)
            return 0;

        if (ChunkData.TintPalette.Value.Count == 1)
            return ChunkData.TintPalette.Value[0];

        // Cells are laid out row by row along Z. Each cell holds a 10-bit palette index, so cell n
        // starts at bit n*10.
        var index = relZ * WorldMetrics.Hytale.BlocksPerChunk + relX;

        var tintIndex = HytaleGet(ChunkData.TintData.Value.AsSpan(), index, 10);

        return ChunkData.TintPalette.Value[tintIndex];
    }

    /// <summary>
    /// Reads the bits-wide value at position index, least significant bit first, where bit 0 of
    /// each byte comes first. Each pass copies the entry's bits from one byte and shifts them to
    /// bitsWritten. For index 1 and 10 bits: bits 2–7 of byte 1 give the low 6 bits, then bits 0–3
    /// of byte 2 give bits 6–9.
    /// </summary>
    private int HytaleGet(ReadOnlySpan<byte> array, int index, int bits)
    {
        var bitIndex = index * bits;
        var end = (index + 1) * bits - 1;
        var endArrayIndex = end / 8;

        var value = 0;

        for (var bitsWritten = 0; bitsWritten < bits; bitsWritten++)
        {
            var sectionsIndex = bitIndex / 8;
            var bitOffset = bitIndex % 8;
            // A bit at offset 7 is taken on its own by the single-bit branch below.
            if (sectionsIndex <= endArrayIndex && bitOffset != 7)
            {
                int bitEnd;
                if (sectionsIndex != endArrayIndex)
                {
                    bitEnd = 7;
                    if (bitOffset == 0)
                    {
                        value |= (array[sectionsIndex] & 255) << bitsWritten;
                    }
                    else
                    {
                        // This mask keeps the bits from bitOffset to the end of the byte. For
                        // offset 2, it is -1 >>> 26 = 0x3F, six bits.
                        var mask = -1 >>> (32 - (bitEnd + 1 - bitOffset));
                        value |= ((array[sectionsIndex] >>> bitOffset) & mask) << bitsWritten;
                    }
                }
                else
                {
                    // In the last byte, only bits up to end % 8 belong to the entry. For bits
                    // 10–19, that is bits 0–3 of byte 2, masked with 0xF.
                    bitEnd = end % 8;
                    if (bitOffset == bitEnd)
                    {
                        value |= ((array[sectionsIndex] >> bitOffset) & 1) << bitsWritten;
                    }
                    else if (bitOffset == 0 && bitEnd == 7)
                    {
                        value |= (array[sectionsIndex] & 255) << bitsWritten;
                    }
                    else
                    {
                        var mask = -1 >>> (32 - (bitEnd + 1 - bitOffset));
                        value |= ((array[sectionsIndex] >>> bitOffset) & mask) << bitsWritten;
                    }
                }

                // Both counters skip the bits already copied from this byte, less one, because the
                // loop adds one to each.
                var dif = bitEnd - bitOffset + 1;
                bitsWritten += dif - 1;
                bitIndex += dif - 1;
            }
            else
            {
                value |= ((array[sectionsIndex] >> bitOffset) & 1) << bitsWritten;
            }

            bitIndex++;
        }

        return value;
    }

    #endregion

    public HytaleChunkData ChunkData { get; private set; }
    public IWorldRegistry Registry { get; private set; }
    public ChunkPoint Location { get; private set; }
    public short MaxY { get; private set; }
    public short MinY { get; private set; }
    public ArraySegment<IWorldChunkSection> Sections { get; private set; }
    public bool HasBiomes => ChunkData.HasBiomes;
    public long? InhabitedTime => 0L;

    public IWorldChunkSection GetSection(int sectionY)
    {
        // Returns null when no section has this Y. SingleOrDefault throws if two sections share a
        // Y.
        return Sections.SingleOrDefault(s => s?.SectionY == sectionY);
    }

    public int? GetBiomeIndex(int relX, int relZ, int Y)
    {
        if (!ChunkData.HasBiomes)
            return null;

        return ChunkData.GetBiomeNumber(relX, relZ, Y);
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
        if (!ChunkData.HasBiomes) return;

        foreach (var biomeId in ChunkData.GetDistinctBiomes())
        {
            writer.Write(biomeId);
        }
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        // Sections holds only filled slots, so no null check is needed.
        for (int i = 0; i < Sections.Count; i++)
        {
            Sections[i].GetDistinctBlockStates(writer);
        }
    }

    private void Recycle()
    {
        // Only location, heights and the flag are reset here; Reset replaces the rest straight
        // after.
        Location = default;
        MaxY = default;
        MinY = default;

        _isDisposed = 0;
    }

    private void Reset(ChunkPoint chunkPoint, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        ChunkData = chunkData;
        Registry = registry;
        Location = chunkPoint;

        // A null section list gives the empty range MaxY -1, MinY 0, and Sections stays Empty.
        if (ChunkData.Sections == null)
        {
            MaxY = -1;
            MinY = 0;
        }
        else
        {
            // The first section is treated as lowest and the last as highest. If the last section
            // has Y 3, MaxY is 3*BlocksPerSection + BlocksPerSection - 1, the top block of that
            // section.
            MaxY = (short)(ChunkData.Sections.Count == 0 ? -1 : ChunkData.Sections[^1].Y * WorldMetrics.Hytale.BlocksPerSection + WorldMetrics.Hytale.BlocksPerSection - 1);

            MinY = ChunkData.Sections.Count == 0 ? (short)0 : (short)(ChunkData.Sections[index: 0].Y * WorldMetrics.Hytale.BlocksPerSection);


            // A default segment has no backing array, so nothing is rented and Sections ends up
            // Empty.
            if (ChunkData.Sections.Array is not null)
            {
                _sections = Allocator<IWorldChunkSection>.Shared.Rent(ChunkData.Sections.Count);
                _sectionCount = 0;
                for (int i = 0; i < ChunkData.Sections.Count; i++)
                {
                    var chunkSection = ChunkData.Sections[i];
                    // Null entries are skipped, so a position in Sections need not match the
                    // position in ChunkData.Sections. Use GetSection to look up by Y.
                    if (chunkSection is not null)
                    {
                        _sections[_sectionCount++] = HytaleWorldChunkSection.Create(chunkSection);
                    }
                }
            }
        }

        Sections = _sections is null ? ArraySegment<IWorldChunkSection>.Empty : new ArraySegment<IWorldChunkSection>(_sections, 0, _sectionCount);
    }
}
