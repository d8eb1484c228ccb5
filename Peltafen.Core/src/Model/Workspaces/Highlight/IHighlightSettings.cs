/*
 * Entity grouping an ordered list of highlight items with a master enable flag and optional map
 * saturation, lightness and contrast adjustments.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces.Highlight;

[IdmEntity]
public interface IHighlightSettings
{
    IList<IHighlightItem> Items { get; set; }
    bool IsEnabled { get; set; }
    int? MapSaturation { get; set; }
    int? MapLightnessAdjustment { get; set; }
    int? MapContrastAdjustment { get; set; }
}
