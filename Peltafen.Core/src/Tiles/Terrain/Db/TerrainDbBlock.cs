/*
 * One run: a block state repeated Count times down a column.
 */
namespace Peltafen.Core.Tiles.Terrain.Db;

public class TerrainDbBlock
{
    public int? BlockState;
    public int? Biome;

    public short Count; //block count
    public byte Light;
}
