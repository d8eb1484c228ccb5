/*
 * Extends the base terrain tile with per-column cave height, depth and underground arrays, each
 * read through the base GetArrayIndex.
 */
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class SliceTile : TerrainDbTileBase
{
    public SliceTile(IntPoint tileLocation, int tileSize, WorldMetrics worldMetrics)
        : base(tileLocation, tileSize, worldMetrics)
    {
        // Each array has one entry per column; a tile size of 16 gives 256 entries.
        CaveHeights = new short[tileSize * tileSize];
        Undergrounds = new bool[tileSize * tileSize];
        Depths = new short[tileSize * tileSize];
    }
    public short[] CaveHeights { get; set; }
    public short[] Depths { get; set; }
    public bool[] Undergrounds { get; set; }

    /// <summary>
    /// Looks up the column's value through the same index the generator uses when filling the
    /// arrays.
    /// </summary>
    public short GetCaveHeight(BlockPoint blockPoint)
        => CaveHeights[GetArrayIndex(blockPoint)];
    public short GetDepth(BlockPoint blockPoint)
        => Depths[GetArrayIndex(blockPoint)];
    public bool GetUnderground(BlockPoint blockPoint)
        => Undergrounds[GetArrayIndex(blockPoint)];

}
