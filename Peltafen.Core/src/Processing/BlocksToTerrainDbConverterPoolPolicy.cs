/*
 * Tells the object pool how to create and recycle terrain database converters. Create builds a new
 * converter each time. Return flushes the converter before answering true, which lets the pool
 * keep it, so a converter taken from the pool later has already been flushed.
 */
using System.Numerics;
using Microsoft.Extensions.ObjectPool;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Buffers;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Processing
{
    public class BlocksToTerrainDbConverterPoolPolicy : IPooledObjectPolicy<BlocksToTerrainDbConverter>
    {
        public BlocksToTerrainDbConverter Create()
        {
            return new BlocksToTerrainDbConverter();
        }

        public bool Return(BlocksToTerrainDbConverter obj)
        {
            obj.Flush();

            return true;
        }
    }
}
