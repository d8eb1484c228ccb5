/*
 * Mutable struct of one block's palette index, biome palette index, light byte and a short count.
 */
namespace Peltafen.Core.Tiles.Terrain.Db;

public struct TerrainDbBlockData
{
    public int PaletteIndex;
    public int BiomePaletteIndex;
    public byte Light;
    public short Count;
}
