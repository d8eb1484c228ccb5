/*
 * Builds ChunkRectVisualization instances that share this factory's settings object and world
 * metrics. The data-source rectangle is the draw rectangle unchanged, since each marker reads only
 * its own chunk's value. Replacing Settings affects only visualizations created afterwards.
 * Dispose does nothing.
 */
using SixLabors.ImageSharp.Processing;
using Peltafen.Core.Render.Graphics;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public class ChunkRectVisualizationFactory<TPixel> : IHighlightChunkVisualizationFactory<TPixel>, IDisposable where TPixel : unmanaged, SixLabors.ImageSharp.PixelFormats.IPixel<TPixel>
{
    private WorldMetrics _worldMetrics;

    public ChunkRectVisualizationFactory(ChunkRectVisualizationSettings settings, WorldMetrics worldMetrics)
    {
        Settings = settings;
        _worldMetrics = worldMetrics;
    }

    public IHighlightChunkVisualization<TPixel> CreateVisualization(ChunkRect chunkRect)
    {
        return new ChunkRectVisualization<TPixel>(chunkRect, Settings, _worldMetrics);
    }

    public ChunkRect GetDataSourceChunkRect(ChunkRect drawChunkRect)
    {
        return drawChunkRect;
    }

    public ChunkRectVisualizationSettings Settings { get; set; }

    public void Dispose()
    { }
}
