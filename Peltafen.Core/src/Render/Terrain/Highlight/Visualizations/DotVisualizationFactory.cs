using Peltafen.Geometry;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

/// <summary>
/// Creates DotVisualization instances that share this factory's settings. GetDataSourceBlockRect
/// inflates a draw rect by the same border that DotVisualization uses, so the data source covers
/// every block whose disc can reach the drawn area.
/// </summary>
public class DotVisualizationFactory<TPixel>(DotVisualizationSettings settings) : IHighlightBlockVisualizationFactory<TPixel>
where TPixel: unmanaged, IPixel<TPixel>
{
    public IHighlightBlockVisualization<TPixel> CreateVisualization(BlockRect blockRect)
    {
        return new DotVisualization<TPixel>(blockRect, Settings);
    }

    public BlockRect GetDataSourceBlockRect(BlockRect drawBlockRect)
    {
        return drawBlockRect.Inflate(DotVisualization.GetDataSourceBorder(Settings));
    }

    /// <summary>
    /// Assigning a new Settings object affects only visualizations created afterwards.
    /// </summary>
    public DotVisualizationSettings Settings { get; set; } = settings;
    public void Dispose()
    {
    }
}
