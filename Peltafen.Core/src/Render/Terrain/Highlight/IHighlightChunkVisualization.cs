/*
 * Chunk-level counterpart of the block visualization: draws from a chunk data source into the
 * renderer state over one chunk rectangle.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightChunkVisualization<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
    void Draw(IHighlightChunkDataSource dataSource, TerrainRendererState<TPixel> rendererState);
    ChunkRect ChunkRect { get; }
}
