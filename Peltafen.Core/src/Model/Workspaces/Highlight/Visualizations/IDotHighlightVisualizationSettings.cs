/*
 * Settings for dot highlights in four groups (base, fill, border and outline), each with a color
 * string, an optional size and an optional opacity.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces.Highlight.Visualizations;

[IdmEntity]
public interface IDotHighlightVisualizationSettings
{
    string Color { get; set; }
    int? Size { get; set; }
    int? Opacity { get; set; }
    string FillColor { get; set; }
    int? FillSize { get; set; }
    int? FillOpacity { get; set; }
    string BorderColor { get; set; }
    int? BorderSize { get; set; }
    int? BorderOpacity { get; set; }
    string OutlineColor { get; set; }
    int? OutlineSize { get; set; }
    int? OutlineOpacity { get; set; }
}
