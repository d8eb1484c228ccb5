/*
 * Disposable factory creating chunk visualizations for a chunk rectangle and mapping a draw
 * rectangle to the chunk rectangle its data source spans.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightChunkVisualizationFactory<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
    IHighlightChunkVisualization<TPixel> CreateVisualization(ChunkRect chunkRect);
    ChunkRect GetDataSourceChunkRect(ChunkRect drawChunkRect);
}
