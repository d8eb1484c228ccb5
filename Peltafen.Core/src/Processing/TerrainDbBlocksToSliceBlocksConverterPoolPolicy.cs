/*
 * Pool policy that creates slice converters on demand and flushes each returned one, always
 * accepting it back for reuse.
 */
using Microsoft.Extensions.ObjectPool;
using Peltafen.Core.Tiles.Terrain.Slice;

namespace Peltafen.Core.Processing;

public class TerrainDbBlocksToSliceBlocksConverterPoolPolicy : IPooledObjectPolicy<TerrainDbBlocksToSliceBlocksConverter>
{
    public TerrainDbBlocksToSliceBlocksConverter Create()
    {
        return new TerrainDbBlocksToSliceBlocksConverter();
    }

    public bool Return(TerrainDbBlocksToSliceBlocksConverter obj)
    {
        obj.Flush();
        return true;
    }
}
