/*
 * Pairs a highlight data-source factory with a visualization factory of the same pixel type and
 * forwards each call to one of them. GetDataSourceRect returns the block area that the
 * visualization factory maps a draw area to. That area is decided by the visualization factory
 * alone and may differ from the draw area that is passed in.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain.Highlight;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Processing
{
    public class BlockHighlighter<TPixel> where TPixel : unmanaged, IPixel<TPixel>
    {
        private readonly IHighlightBlockDataSourceFactory _blockDataSourceFactory;
        private readonly IHighlightBlockVisualizationFactory<TPixel> _visualizationFactory;

        public BlockHighlighter(IHighlightBlockDataSourceFactory blockDataSourceFactory,
                                IHighlightBlockVisualizationFactory<TPixel> visualizationFactory)
        {
            _blockDataSourceFactory = blockDataSourceFactory;
            _visualizationFactory = visualizationFactory;
        }

        public IHighlightBlockDataSource CreateDataSource(BlockRect blockRect)
        {
            return _blockDataSourceFactory.CreateDataSource(blockRect);
        }

        public IHighlightBlockVisualization<TPixel> CreateVisualization(BlockRect blockRect)
        {
            return _visualizationFactory.CreateVisualization(blockRect);
        }

        public BlockRect GetDataSourceRect(BlockRect drawBlockRect)
        {
            return _visualizationFactory.GetDataSourceBlockRect(drawBlockRect);
        }
    }
}
