/*
 * Builds a one-bit-per-block mask over BlockRect that marks each block whose column contains a
 * block state accepted by the shared MatchMap. Prepare passes the chunk's block-state list to the
 * map to fill its cache of verdicts. ProcessBlock then limits the converter to the MinY..MaxY band
 * and iterates its blocks until the first match. As with the biome mask, any state that Prepare
 * did not cover reads as no match. The rented bit buffer goes back to the allocator in Dispose.
 */
using Peltafen.Allocation;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class BlockFinderDataSource : IHighlightBlockBoolDataSource, IHighlightBlockDataSource
{
    public const string Id = "BlockFinder";

    private readonly byte[] _data;

    public BlockFinderDataSource(
        BlockRect blockRect,
        MatchMap<int> blockStateMatchMap,
        BlockFinderDataSourceOptions options)
    {
        BlockRect = blockRect;
        BlockStateMatchMap = blockStateMatchMap;
        Options = options;

        // Rounds up to whole bytes; for example, a 5×5 rect has 25 bits and needs 4 bytes.
        var size = BlockRect.Width * BlockRect.Height / 8;
        if (BlockRect.Width * BlockRect.Height % 8 != 0)
            size++;
        _data = Allocator<byte>.Shared.Rent(size);
        _data.AsSpan(0, size).Fill(0);
    }

    public MatchMap<int> BlockStateMatchMap { get; }
    public BlockFinderDataSourceOptions Options { get; }

    public void ProcessBlock(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter dbToSlice,
        IWorldChunk chunk)
    {
        // The Y bounds are written onto the Clone result, and that result is assigned back, so the
        // converter keeps this band after the call.
        var options = dbToSlice.Options.Value.Clone();
        options.MaxY = Options.MaxY;
        options.MinY = Options.MinY;
        dbToSlice.Options = options;

        // Stops at the first matching state; later blocks in the column are not visited.
        while (dbToSlice.MoveNext())
            if (IsMatch(dbToSlice.Current.BlockState.Value))
            {
                SetValue(blockPoint);
                return;
            }
    }

    private bool IsMatch(int blockState)
    {
        return BlockStateMatchMap.IsMatch(blockState);
    }

    /// <summary>
    /// Only the block-state list is used; the result tells whether any of those states matches.
    /// </summary>
    public bool Prepare(ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int> biomes)
    {
        return BlockStateMatchMap.Prepare(blockStates);
    }

    public BlockRect BlockRect { get; }

    /// <summary>
    /// Has no containment check, so callers must pass points inside BlockRect.
    /// </summary>
    public bool GetValue(BlockPoint blockPoint)
    {
        var index = GetIndex(blockPoint);
        return (_data[index >> 3] & (1 << (index & 7))) != 0;
    }

    /// <summary>
    /// Row-major index from the rect's top-left: with Left 0, Top 0 and Width 8, the point (3,2)
    /// gives 19.
    /// </summary>
    private int GetIndex(BlockPoint blockPoint)
    {
        var x = blockPoint.Left - BlockRect.Left;
        var index = (blockPoint.Top - BlockRect.Top) * BlockRect.Width + x;
        return index;
    }

    private void SetValue(BlockPoint blockPoint)
    {
        var index = GetIndex(blockPoint);
        // Index 19 sets bit 3 of byte 2.
        _data[index >> 3] |= (byte)(1 << (index & 7));
    }

    public void Dispose()
    {
        Allocator<byte>.Shared.Return(_data, false);
    }
}
