/*
 * For a block or chunk rectangle, yields highlight data sources, each paired as key with the
 * visualization that is its value. GetDataSourceRect turns a render request's block rectangle into
 * a data source rectangle.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain.Highlight;
using Peltafen.Geometry;

namespace Peltafen.Core.Processing;

public interface IHighlightService<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
    IEnumerable<KeyValuePair<IHighlightBlockDataSource, IHighlightBlockVisualization<TPixel>>> GetBlockHighlighters(
        BlockRect blockRect);

    IEnumerable<KeyValuePair<IHighlightChunkDataSource, IHighlightChunkVisualization<TPixel>>> GetChunkHighlighters(
        ChunkRect chunkRect);

    BlockRect GetDataSourceRect(BlockRect renderRequestBlockRect);
}
