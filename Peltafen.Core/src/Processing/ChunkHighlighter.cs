/*
 * Pairs a chunk highlight data-source factory with a visualization factory of the same pixel type
 * and forwards each call to one of them, working in chunk coordinates. GetDataSourceRect returns
 * the chunk area that the visualization factory maps a draw area to. That area is decided by the
 * visualization factory alone and may differ from the draw area.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain.Highlight;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Processing
{
    public class ChunkHighlighter<TPixel> where TPixel : unmanaged, IPixel<TPixel>
    {
        private readonly IHighlightChunkDataSourceFactory _chunkDataSourceFactory;
        private readonly IHighlightChunkVisualizationFactory<TPixel> _visualizationFactory;

        public ChunkHighlighter(IHighlightChunkDataSourceFactory chunkDataSourceFactory,
                                IHighlightChunkVisualizationFactory<TPixel> visualizationFactory)
        {
            _chunkDataSourceFactory = chunkDataSourceFactory;
            _visualizationFactory = visualizationFactory;
        }

        public IHighlightChunkDataSource CreateDataSource(ChunkRect chunkRect)
        {
            return _chunkDataSourceFactory.CreateDataSource(chunkRect);
        }

        public IHighlightChunkVisualization<TPixel> CreateVisualization(ChunkRect chunkRect)
        {
            return _visualizationFactory.CreateVisualization(chunkRect);
        }

        public ChunkRect GetDataSourceRect(ChunkRect drawChunkRect)
        {
            return _visualizationFactory.GetDataSourceChunkRect(drawChunkRect);
        }
    }
}
