/*
 * Presents one chunk's FlattenedChunkData as an IWorldChunk. Create takes a pooled instance, and
 * Reset builds a section object per stored section, picking the McRegion, Anvil, Bedrock or Java
 * section type from the data. Reset also builds a lookup table indexed by section Y offset. Block
 * and biome queries either read the chunk data directly or delegate to those sections, depending
 * on the biome layout or on whether the chunk holds a flat legacy block array. Dispose releases
 * the sections, the rented arrays and the chunk data, then returns the object to the pool, so a
 * chunk must not be touched after disposal.
 */
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class FlattenedWorldChunk : IWorldChunk
{
    /// <summary>
    /// Rented array behind Sections. Only the first _sectionCount slots are live, because a rented
    /// array can be longer than requested and null section data is skipped.
    /// </summary>
    private IWorldChunkSection[] _sections;
    private int _sectionCount;
    /// <summary>
    /// Dispose sets this to 1 and Recycle clears it; the Interlocked use makes a repeated Dispose a
    /// no-op.
    /// </summary>
    private int _isDisposed;
    /// <summary>
    /// Owns the lookup table in which slot k holds the section whose SectionY is the lowest
    /// SectionY plus k, or null where there is a gap.
    /// </summary>
    private IMemoryOwner<IWorldChunkSection> _sectionsBySectionY;
    private WorldMetrics _worldMetrics;
    private WorldType _worldType;
    private Memory<IWorldChunkSection>? _sectionsBySectionYMem;

    public FlattenedChunkData ChunkData { get; private set; }

    public IWorldRegistry Registry { get; private set; }

    public ChunkPoint Location { get; private set; }

    public short MaxY { get; private set; }

    public short MinY { get; private set; }

    public ArraySegment<IWorldChunkSection> Sections { get; private set; }

    public bool HasBiomes => ChunkData.HasBiomes;

    public long? InhabitedTime => ChunkData.InhabitedTime;

    private static readonly ObjectPool<FlattenedWorldChunk> Pool = new DefaultObjectPool<FlattenedWorldChunk>(new DefaultPooledObjectPolicy<FlattenedWorldChunk>());

    public static FlattenedWorldChunk Create(ChunkPoint chunkPoint, FlattenedChunkData chunkData, IWorldRegistry registry, WorldMetrics worldMetrics, WorldType worldType)
    {
        var wc = Pool.Get();
        // Only an instance that has already gone through Dispose carries the flag; a freshly
        // constructed one starts at zero and skips Recycle.
        if (wc._isDisposed != 0)
        {
            wc.Recycle();
        }

        wc.Reset(chunkPoint, chunkData, registry, worldMetrics, worldType);
        return wc;
    }


    public void Dispose()
    {
        // The exchange lets only the first caller proceed, so the sections are not disposed twice
        // and the chunk is not returned to the pool twice.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        if (_sections != null)
        {
            // Each section is disposed back to its own pool before the array is returned, and
            // clearing the array stops the pooled array from holding those section references.
            foreach (var s in Sections)
            {
                s.Dispose();
            }

            Allocator<IWorldChunkSection>.Shared.Return(_sections, clearArray: true);
            _sections = null;
            _sectionCount = 0;
        }

        _sectionsBySectionY?.Dispose();
        _sectionsBySectionY = null;
        _sectionsBySectionYMem = null;

        Sections = ArraySegment<IWorldChunkSection>.Empty;

        if (ChunkData != null)
        {
            ChunkData?.Dispose();
            ChunkData = null;
        }

        Registry = null;

        // After this line Create may hand the instance out again, so callers must drop their
        // reference.
        Pool.Return(this);
    }


    public uint GetTint(int relX, int relZ)
    {
        return 0;
    }

    /// <summary>
    /// Maps sectionY to a slot in the lookup table by subtracting the lowest SectionY. With
    /// sections at -4, -3 and 0 the table has 5 slots: GetSection(-1) returns the null gap slot,
    /// and GetSection(1) returns null because it is out of range.
    /// </summary>
    public IWorldChunkSection GetSection(int sectionY)
    {
        if (Sections.Count == 0)
        {
            return null;
        }

        var offset = sectionY - Sections[0].SectionY;

        if (_sectionsBySectionYMem == null ||
            offset < 0 || offset >= _sectionsBySectionYMem.Value.Length)
        {

            return null;
        }
        
        return _sectionsBySectionYMem.Value.Span[offset];
  }

    public int? GetBiomeIndex(int relX, int relZ, int Y)
    {
        if (!ChunkData.HasBiomes)
        {
            return null;
        }

        // Flat layouts keep the biome numbers on the chunk itself and translate them through the
        // registry's biome number map. Section-palette layouts ask the section that holds Y.
        switch (ChunkData.BiomeLayout)
        {
            case BiomeLayout.FlatZx:
            case BiomeLayout.FlatZxLegacy:
            case BiomeLayout.JavaYzx:
            {
                var biomeNumber = ChunkData.GetBiomeNumber(relX, relZ, Y);
                return Registry.BiomeNumberMap.GetBiome(biomeNumber).Index;
            }

            case BiomeLayout.BedrockSectionPalette:
            case BiomeLayout.JavaSectionPalette:
            {
                var section = ChunkData.GetSectionByY(Y);

                // This is Y within its section and is passed to the section lookup as relY.
                var sectionRelY = _worldMetrics.GetSectionRelativeBlockY(Y);

                if (section == null || !section.HasBiomes)
                {
                    // Bedrock has void sections with no biomes data
                    // These will typically have the same biome as the one at the top
                    if (ChunkData.BiomeLayout == BiomeLayout.BedrockSectionPalette)
                    {
                        // Walks downward one 16-block section at a time until it finds a section
                        // with biome data or Y drops below MinY, then reads that section's top
                        // layer (relY 15). For a void section at Y 40, the next try is Y 24, which
                        // is the section covering 16 to 31.
                        sectionRelY = 15;
                        Y -= 16;

                        while ((section == null || !section.HasBiomes)
                            && Y >= MinY)
                        {
                            section = ChunkData.GetSectionByY(Y);
                            Y -= 16;
                        }
                    }
                }
 
                // No section at all, even after the Bedrock walk, means there is no biome for this
                // position.
                if (section == null)
                {
                    return null;
                }
 
                return section.GetBiomeIndex(relX, relZ, sectionRelY);
            }

            default:
                // Any other layout, Empty included, throws here once HasBiomes is true.
                throw new InvalidOperationException();
        }
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
        if (!ChunkData.HasBiomes)
        {
            return;
        }

        switch (ChunkData.BiomeLayout)
        {
            case BiomeLayout.Empty:
                return;

            case BiomeLayout.FlatZx:
            case BiomeLayout.FlatZxLegacy:
            case BiomeLayout.JavaYzx:
            {
                // Flat layouts write whatever ChunkData.GetDistinctBiomes yields through the
                // registry map. Section layouts let each section write its own palette, so the
                // same biome can be written more than once across sections.
                var numberBiomes = ChunkData.GetDistinctBiomes(Registry.BiomeNumberMap);
                foreach (var x in numberBiomes)
                {
                    writer.Write(x);
                }

                return;
            }

            case BiomeLayout.BedrockSectionPalette:
            case BiomeLayout.JavaSectionPalette:
            {
                for (var i = 0; i < Sections.Count; i++)
                {
                    Sections[i].GetDistinctBiomes(writer);
                }

                return;
            }
        }

        throw new ArgumentOutOfRangeException();
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        // Legacy chunks that have a flat McRegion block array and no section array go through the
        // bitset scan, because McRegion sections throw from GetDistinctBlockStates.
        var useFlatList = ChunkData.McrBlocks != null && ChunkData.Sections.Array == null;

        if (useFlatList)
        {
            GetDistinctMcRegionBlockStates(writer);
            return;
        }

        // For all other chunks, each section's palette is written in turn, so the same state can
        // appear once per section.
        for (var i = 0; i < Sections.Count; i++)
        {
            Sections[i].GetDistinctBlockStates(writer);
        }
    }

    /// <summary>
    /// Marks every block number found in the flat array in a bitset, then writes the mapped block
    /// state index of each set bit exactly once, in ascending block number order. Block b sets bit
    /// b &amp; 31 of word b &gt;&gt; 5: block 70 sets bit 6 of word 2, and the second loop rebuilds
    /// 70 as (2 &lt;&lt; 5) | 6.
    /// </summary>
    private void GetDistinctMcRegionBlockStates(IBufferWriter<int> writer)
    {
        var bitsetSegmentCount = 1 << 14;
        var seen = Allocator<uint>.Shared.Rent(bitsetSegmentCount);
        // A rented array may still hold old data, so the whole rented array is cleared before any
        // bit is set.
        seen.AsSpan().Fill(0);

        try
        {
            // The count is every column of the chunk times the 128-block McRegion height; with 16
            // blocks per side that is 16 * 16 * 128 = 32768 blocks.
            var blockCount = _worldMetrics.BlocksPerChunk * _worldMetrics.BlocksPerChunk * 128;
            for (var i = 0; i < blockCount; i++)
            {
                ushort b = ChunkData.GetMcRegionBlock(i);

                seen[b >> 5] = seen[b >> 5] | (uint)1 << (b & 31);
            }

            for (var i = 0; i < bitsetSegmentCount; i++)
            {
                var segment = seen[i];

                if (segment == 0)
                {
                    continue;
                }

                var setBit = (uint)1;
                for (var j = 0; j < 32; j++)
                {
                    if ((segment & setBit) != 0)
                    {
                        var b = (ushort)((i << 5) | j);
                        var mapped = Registry.BlockNumberMap.GetBlockState(b);
                        writer.Write(mapped.Index);
                    }

                    setBit <<= 1;
                }
            }
        }
        finally
        {
            // The return sits in finally so the array goes back to the pool even when the registry
            // lookup or the writer throws.
            Allocator<uint>.Shared.Return(seen);
        }
    }

    /// <summary>
    /// Clears the position fields and the disposed flag of an instance reused from the pool; Reset
    /// sets everything else.
    /// </summary>
    private void Recycle()
    {
        Location = default;
        MaxY = 0;
        MinY = 0;
        _isDisposed = 0;
    }

    private void Reset(ChunkPoint chunkPoint, FlattenedChunkData chunkData, IWorldRegistry registry, WorldMetrics worldMetrics, WorldType worldType)
    {
        ChunkData = chunkData;
        Registry = registry;
        Location = chunkPoint;
        _worldMetrics = worldMetrics;
        _worldType = worldType;
        // Drops any lookup table left over from a previous use before a new one is built below.
        _sectionsBySectionY?.Dispose();
        _sectionsBySectionY = null;
        _sectionsBySectionYMem = null;

        if (ChunkData.Sections == null)
        {
            if (ChunkData.McrBlocks != null)
            {
                // This is legacy McRegion
                var blockCount = 128;
                // Splits the 128-block legacy height into sections, so 128 / 16 gives 8 sections
                // with SectionY 0 to 7. Each section is a view into the same chunk data.
                _sectionCount = blockCount / _worldMetrics.BlocksPerSection;

                _sections = Allocator<IWorldChunkSection>.Shared.Rent(_sectionCount);
                for (var i = 0; i < _sectionCount; i++)
                {
                    _sections[i] = CreateMcRegionSection(i);
                }

                MaxY = 127;
                MinY = 0;
            }
            else
            {
                // With no sections at all, MaxY sits below MinY to mark an empty vertical range.
                MaxY = -1;
                MinY = 0;
            }
        }
        else
        {
            var lastSectionIndex = ChunkData.Sections.Count - 1;

            // Trims trailing null or empty sections so that MaxY reflects the top non-empty one;
            // index 0 is never trimmed.
            while (lastSectionIndex > 0 && (ChunkData.Sections[lastSectionIndex]?.IsEmpty ?? true))
            {
                lastSectionIndex--;
            }

            // With 16 blocks per section, a top non-empty section at Y 5 gives MaxY 95, and a
            // first section at Y -4 gives MinY -64.
            MaxY = ChunkData.Sections.Count > 0 ? (short)((ChunkData.Sections[lastSectionIndex].Y * _worldMetrics.BlocksPerSection) + _worldMetrics.BlocksPerSection - 1) : (short)-1;
            MinY = ChunkData.Sections.Count > 0 ? (short)(ChunkData.Sections[0].Y * _worldMetrics.BlocksPerSection) : (short)0;

            if (ChunkData.Sections.Array != null)
            {
                _sections = Allocator<IWorldChunkSection>.Shared.Rent(ChunkData.Sections.Count);
                _sectionCount = 0;
                for (var i = 0; i < ChunkData.Sections.Count; i++)
                {
                    var sectionData = ChunkData.Sections[i];
                    // Null section data is skipped, so _sectionCount can end up below the source
                    // count and the SectionY values can have gaps.
                    if (sectionData == null)
                    {
                        continue;
                    }

                    _sections[_sectionCount++] = CreateWorldChunkSection(sectionData);
                }
            }
        }

        // Sections exposes only the filled prefix of the rented array.
        Sections = _sections == null
            ? ArraySegment<IWorldChunkSection>.Empty
            : new ArraySegment<IWorldChunkSection>(_sections, 0, _sectionCount);

        if (Sections.Count > 0)
        {
            // The table length comes from the first and last entries, so Sections is expected to
            // be in ascending SectionY order.
            var minSectionY = Sections[0].SectionY;
            var maxSectionY = Sections[Sections.Count - 1].SectionY;
            var length = maxSectionY - minSectionY + 1;

            _sectionsBySectionY = Allocator<IWorldChunkSection>.Shared.Allocate(length);
            _sectionsBySectionYMem = _sectionsBySectionY.Memory;
            var sectionsBySectionYSpan = _sectionsBySectionYMem.Value.Span;
            // Allocated memory may be reused, so every slot is nulled first to leave the gaps
            // empty.
            sectionsBySectionYSpan.Fill(null);

            for (int i = 0; i < Sections.Count; i++)
            {
                var section = Sections[i];
                sectionsBySectionYSpan[section.SectionY - minSectionY] = section;
            }
        }
    }

    private IWorldChunkSection CreateMcRegionSection(int sectionIndex)
    {
        return McRegionWorldChunkSection.Create(ChunkData, sectionIndex, Registry, _worldMetrics);
    }

    private IWorldChunkSection CreateWorldChunkSection(FlattenedSectionData sectionData)
    {
        // The order of checks matters: Anvil block data wins over layout, the XZY layout selects
        // Bedrock, and only after that does the encoding pick the unaligned or aligned Java
        // reader.
        if (sectionData.AnvilBlocks != null)
        {
            return AnvilWorldChunkSection.Create(sectionData, Registry);
        }

        if (sectionData.BlockStateLayout == BlockStateLayout.Xzy)
        {
            return BedrockWorldChunkSection.Create(sectionData);
        }

        if (sectionData.BlockStateEncoding == BlockStateEncoding.Unaligned)
        {
            return JavaUnalignedWorldChunkSection.Create(sectionData);
        }

        return JavaAlignedWorldChunkSection.Create(sectionData);
    }
}
