/*
 * Defaults are a fully opaque red marker with a value range of 1..1, so any value of at least 1
 * gets the smallest size. Sizes are clamped to 2..16 when drawn.
 */
using SixLabors.ImageSharp;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public class ChunkRectVisualizationSettings
{
    public static ChunkRectVisualizationSettings GetDefault()
    {
        return new ChunkRectVisualizationSettings();
    }

    public Color Color { get; set; } = Color.Red;
    public int Opacity { get; set; } = 100;
    public long SmallestMarkerValue { get; set; } = 1;
    public long LargestMarkerValue { get; set; } = 1;
    public int SmallestMarkerSize { get; set; } = 6;
    public int LargestMarkerSize { get; set; } = 16;
}
