/*
 * Holds a terrain tile's per-column index arrays and its flat run list, and reads a column back as
 * block state and biome values. Every column array has tileSize² entries. A column's runs are
 * Blocks[offset .. offset + count - 1], top run first.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.Terrain.Db;

public abstract class TerrainDbTileBase : BlockTileBase
{
    protected TerrainDbTileBase(IntPoint tileLocation, int tileSize, WorldMetrics worldMetrics)
        : base(tileLocation, tileSize, worldMetrics)
    {
        TopYs = new short[tileSize * tileSize];
        // short.MinValue marks a column without data; GetTopY turns it into null.
        TopYs.AsSpan().Fill(short.MinValue);

        BlockOffsets = new int[tileSize * tileSize];
        BlockCounts = new ushort[tileSize * tileSize];
    }

    public int[] BlockOffsets { get; set; }                       //X-axis aligned
    public ushort[] BlockCounts { get; set; }                     //X-axis aligned
    public TerrainDbBlockData[] Blocks { get; set; } = null!;     //X-axis aligned
    public short[] TopYs { get; set; }                            //X-axis aligned
    public List<int> Palette { get; set; } = null!;
    public List<int>? BiomePalette { get; set; } = null!;

    /// <summary>
    /// Yields the same TerrainDbBlock instance on every step, overwritten each time, so callers
    /// must copy what they keep. Palette indices are mapped back to block state indices. A negative
    /// biome index or a missing biome palette gives a null biome.
    /// </summary>
    public IEnumerable<TerrainDbBlock> GetBlocksRecycling(global::Peltafen.Geometry.BlockPoint blockPoint)
    {
        if (BlockOffsets is null || BlockCounts is null || Blocks is null || Palette is null)
            yield break;

        int inx = GetArrayIndex(blockPoint);

        int offset  = BlockOffsets[inx];
        var count   = BlockCounts[inx];

        var reusedResult = new TerrainDbBlock();

        while (count > 0)
        {
            var block = Blocks[offset++];

            reusedResult.BlockState = Palette[block.PaletteIndex];
            reusedResult.Biome      = block.BiomePaletteIndex >= 0 && BiomePalette is not null ? BiomePalette[block.BiomePaletteIndex] : null;
            reusedResult.Count      = block.Count;
            reusedResult.Light      = block.Light;

            yield return reusedResult;

            count--;
        }
    }

    public short? GetTopY(BlockPoint blockPoint)
    {
        var topY = TopYs?[GetArrayIndex(blockPoint)] ?? short.MinValue;

        return topY == short.MinValue ? null : topY;
    }

}
