/*
 * Draws a block highlight from a data source into the terrain renderer state over one block
 * rectangle, generic over the ImageSharp pixel type.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightBlockVisualization<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
    void Draw(IHighlightBlockDataSource dataSource, TerrainRendererState<TPixel> rendererState);
    BlockRect BlockRect { get; }
}
