/*
 * Vertical slicing options: optional top and bottom Y values, each with its own non-nullable
 * on/off flag, plus underground x-ray and flowing water replacement flags.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface ISlicerSettings
{
    int? TopY { get; set; }
    int? BottomY { get; set; }
    bool UseUndergroundXRay { get; set; }
    bool UseTopY { get; set; }
    bool UseBottomY { get; set; }
    bool? ReplaceFlowingWater { get; set; }
}
