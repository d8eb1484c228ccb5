/*
 * Shadow map filled per chunk: BeginChunk returns a context for a chunk point, and both Generate,
 * called with a block point and slice source, and FinishChunk take that same context.
 */
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain;

public interface IChunkOptimizedShadowMapGenerator : IShadowMap
{
    void Generate(ShadowMapChunkContext chunkContext, BlockPoint blockPoint,
        TerrainDbBlocksToSliceBlocksConverter sliceBlockSource);

    ShadowMapChunkContext BeginChunk(ChunkPoint chunkPoint);
    void FinishChunk(ChunkPoint chunkPoint, ShadowMapChunkContext chunkContext);
}
