/*
 * Settings for chunk rectangle highlights: a color, an optional opacity, and optional smallest and
 * largest marker values with matching smallest and largest marker sizes.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces.Highlight.Visualizations;

[IdmEntity]
public interface IChunkRectHighlightVisualizationSettings
{
    string Color { get; set; }
    int? Opacity { get; set; }
    long? SmallestMarkerValue { get; set; }
    long? LargestMarkerValue { get; set; }
    int? SmallestMarkerSize { get; set; }
    int? LargestMarkerSize { get; set; }
}
