/*
 * Builds a one-bit-per-block mask over BlockRect that marks each block whose chunk column holds a
 * biome accepted by the shared MatchMap, within the MinY..MaxY band. Prepare passes the chunk's
 * biome list to the map, which works out and caches a verdict for each entry. ProcessBlock then
 * scans the column and sets the block's bit on the first hit. The map's IsMatch reads only cached
 * verdicts, so Prepare must already have covered every biome index that ProcessBlock will meet;
 * any index it did not cover counts as no match. The bit buffer is rented in the constructor and
 * handed back in Dispose.
 */
using Peltafen.Allocation;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class BiomeFinderDataSource : IHighlightBlockBoolDataSource, IHighlightBlockDataSource
{
    public const string Id = "BiomeFinder";

    private readonly byte[] _data;
    private readonly WorldMetrics _worldMetrics;

    public BiomeFinderDataSource(
        BlockRect blockRect,
        MatchMap<int> biomeMatchMap,
        BiomeFinderDataSourceOptions options,
        WorldMetrics worldMetrics)
    {
        _worldMetrics = worldMetrics;
        BlockRect = blockRect;
        BiomeMatchMap = biomeMatchMap;
        Options = options;

        // One bit per block, rounded up to whole bytes: a 10×3 rect has 30 blocks, 30/8 = 3 with a
        // remainder of 6, so 4 bytes.
        var size = BlockRect.Width * BlockRect.Height / 8;
        if (BlockRect.Width * BlockRect.Height % 8 != 0)
            size++;
        _data = Allocator<byte>.Shared.Rent(size);
        // Only the first size bytes are zeroed, and these are all the mask reads, so every bit
        // starts cleared.
        _data.AsSpan(0, size).Fill(0);

    }

    public BiomeFinderDataSourceOptions Options { get; }
    public MatchMap<int> BiomeMatchMap { get; }

    public void ProcessBlock(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter dbToSlice, IWorldChunk chunk)
    {
        // GetBiomeIndex takes chunk-relative X and Z, so the world block position is converted
        // first.
        var biomePoint = blockPoint.ToChunkRelative(_worldMetrics);
        foreach (var section in chunk.Sections)
        {
            // Walks the overlap of this section's 16 rows, [SectionY*16, SectionY*16+16), with the
            // inclusive band MinY..MaxY. For section 2 (rows 32..47) with MinY 40 and MaxY 100, y
            // runs from 40 to 47. MaxY+1 is computed as an int, so a MaxY of short.MaxValue does
            // not wrap.
            for (var y = Math.Max(Options.MinY, section.SectionY*16); y < Math.Min(Options.MaxY+1,section.SectionY*16+16); y++)
            {
                var biomeIndex = chunk.GetBiomeIndex(biomePoint.X, biomePoint.Z, y);

                if (biomeIndex.HasValue && BiomeMatchMap.IsMatch(biomeIndex.Value))
                {
                    SetValue(blockPoint);
                    // One matching row is enough, so the scan stops here; bits are only ever set,
                    // never cleared.
                    return;
                }
            }
        }
    }

    private bool IsMatch(int biome)
    {
        return BiomeMatchMap.IsMatch(biome);
    }

    /// <summary>
    /// Only the biome list is used. The result tells whether any of these biomes matches.
    /// </summary>
    public bool Prepare(ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int> biomes)
    {

        return BiomeMatchMap.Prepare(biomes);
        
    }

    public BlockRect BlockRect { get; }

    public bool GetValue(BlockPoint blockPoint)
    {
        // Points outside BlockRect throw, not read a neighbouring bit.
        if (!BlockRect.Contains(blockPoint))
            throw new IndexOutOfRangeException();

        var index = GetIndex(blockPoint);
        // The block index selects byte index>>3 and bit index&7; for example, index 35 reads byte
        // 4, bit 3.
        return (_data[index >> 3] & (1 << (index & 7))) != 0;
    }

    private int GetIndex(BlockPoint blockPoint)
    {
        // Row-major order from the rect's top-left. With Left 100, Top 50 and Width 16, the point
        // (103,52) gives 2*16+3 = 35.
        var x = blockPoint.Left - BlockRect.Left;
        var index = (blockPoint.Top - BlockRect.Top) * BlockRect.Width + x;
        return index;
    }

    private void SetValue(BlockPoint blockPoint)
    {
        
        var index = GetIndex(blockPoint);
        _data[index >> 3] |= (byte) (1 << (index & 7));
    }
    
    public void Dispose()
    {
        // The buffer is returned without clearing, since the constructor zeroes whatever it rents.
        Allocator<byte>.Shared.Return(_data, false);
    }
}
