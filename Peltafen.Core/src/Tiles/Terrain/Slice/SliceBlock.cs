/*
 * Holds the result for one block column: a terrain block plus its cave height, top Y, underground
 * flag, depth and state settings.
 */
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class SliceBlock : TerrainDbBlock
{
    public short CaveHeight;
    public short TopY;
    public bool IsUnderground;
    public short Depth;
    public SliceGeneratorBlockStateSettings Metadata;
}
