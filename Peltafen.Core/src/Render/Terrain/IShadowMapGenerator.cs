/*
 * Shadow map filled one block point at a time from a slice block source, without the per-chunk
 * context of the chunk-optimized variant.
 */
using Nito.AsyncEx.Synchronous;
using SixLabors.ImageSharp.Advanced;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain;

public interface IShadowMapGenerator : IShadowMap
{
    void Generate(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter sliceBlockSource);
}
