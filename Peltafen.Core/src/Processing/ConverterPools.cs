/*
 * Holds two process-wide object pools: one of terrain database converters and one of slice block
 * converters, each built with its own pooling policy. Any code can Get a converter from a pool and
 * Return it. Returning runs the policy's Return step before the converter can be handed out again.
 */
using System.Numerics;
using Microsoft.Extensions.ObjectPool;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Buffers;
using Peltafen.Core.Render.Graphics;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Processing
{
    public static class ConverterPools
    {
        public static ObjectPool<BlocksToTerrainDbConverter> BlocksToTerrainDbConverterPool =
                new DefaultObjectPool<BlocksToTerrainDbConverter>(new BlocksToTerrainDbConverterPoolPolicy());

        public static ObjectPool<TerrainDbBlocksToSliceBlocksConverter> TerrainDbBlocksToSliceBlocksConverterPool =
                 new DefaultObjectPool<TerrainDbBlocksToSliceBlocksConverter>(new TerrainDbBlocksToSliceBlocksConverterPoolPolicy());
    }
}
