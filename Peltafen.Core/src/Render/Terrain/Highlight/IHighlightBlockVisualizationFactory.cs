/*
 * Disposable factory that creates block visualizations for a block rectangle and maps a draw
 * rectangle to its data source rectangle.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightBlockVisualizationFactory<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
    IHighlightBlockVisualization<TPixel> CreateVisualization(BlockRect blockRect);
    BlockRect GetDataSourceBlockRect(BlockRect drawBlockRect);
}
