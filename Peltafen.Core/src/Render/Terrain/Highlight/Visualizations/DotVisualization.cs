/*
 * Gives the border of extra data a dot highlight needs. It is twice the sum of its four size
 * settings; for example, 3+1+1+1 gives 12.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public static class DotVisualization
{
    public const string Id = "BlockOverlay";

    public static int GetDataSourceBorder(DotVisualizationSettings settings) =>
        (settings.Size + settings.FillSize + settings.BorderSize + settings.OutlineSize) * 2;
}
