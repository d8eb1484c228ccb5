using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

/// <summary>
/// Describes four concentric dot layers. Sizes add up outward, and opacities are percentages where
/// 100 is opaque; a layer whose size or opacity is 0 is skipped.
/// </summary>
public class DotVisualizationSettings
{
    public int Size { get; set; }
    public Color Color { get; set; }
    public int Opacity { get; set; }
    public int FillSize { get; set; }
    public Color FillColor { get; set; }
    public int FillOpacity { get; set; }
    public int BorderSize { get; set; }
    public Color BorderColor { get; set; }
    public int BorderOpacity { get; set; }
    public int OutlineSize { get; set; }
    public Color OutlineColor { get; set; }
    public int OutlineOpacity { get; set; }

    /// <summary>
    /// The defaults give an opaque red dot of radius 2, a red fill out to 12 at 50%, a white border
    /// to 16 at 75% and a black outline to 24 at 25%.
    /// </summary>
    public static DotVisualizationSettings GetDefault()
    {
        return new DotVisualizationSettings
        {
            Color = Color.FromPixel(new Rgba32(255,0,0)),
            Size = 2,
            Opacity = 100,
            FillColor = Color.FromPixel(new Rgba32(255,0,0)),
            FillSize = 10,
            FillOpacity = 50,
            BorderColor = Color.FromPixel(new Rgba32(255,255,255)),
            BorderSize = 4,
            BorderOpacity = 75,
            OutlineColor = Color.FromPixel(new Rgba32(0,0,0)),
            OutlineSize = 8,
            OutlineOpacity = 25
        };
    }
}
