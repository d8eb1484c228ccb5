/*
 * Entity with the isometric view's options: sun angles, pitch and view angle, cabinet projection,
 * zoom floor, tint smoothing, tone curve, water, ambient occlusion, top edge light, shadows,
 * variants, flat shading style and shadow map mode. Every member is nullable, and the interface
 * extends INotifyPropertyChanged so observers can follow edits to single values.
 */
using DynamicModel.Idm;
using Peltafen.Core.BlockModelRender;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IIsometricSettings : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Each flag is a nullable bool, so it has three states: true, false and unset.
    /// </summary>
    bool? UseIsometric { get; set; }
    double? SunAltitudeAngle { get; set; }
    double? SunDirectionAngle { get; set; }
    int? Pitch { get; set; }
    int? ViewAngle { get; set; }
    bool? CabinetProjection { get; set; }
    int? CabinetRecessionX { get; set; }
    int? CabinetRecessionY { get; set; }
    int? MinZoomLevel { get; set; }
    int? HorizontalTintSmoothingRadius { get; set; }
    int? VerticalTintSmoothingRadius { get; set; }
    int? Gamma { get; set; }
    int? Contrast { get; set; }
    int? MidtoneFactor { get; set; }
    int? MidtoneExponent { get; set; }
    int? WaterTransparency { get; set; }
    bool? WaterUseDepthLimit { get; set; }
    int? WaterVisibleDepth { get; set; }
    int? WaterSmoothFading { get; set; }
    bool? UseAmbientOcclusion { get; set; }
    double? AmbientOcclusionStrength { get; set; }
    bool? UseTopEdgeLight { get; set; }
    double? TopEdgeLightStrength { get; set; }
    double? TopEdgeLightWidth { get; set; }
    bool? UseShadows { get; set; }
    double? ShadowStrength { get; set; }
    bool? UseVariants { get; set; }
    FlatShadingStyle? FlatShadingStyle { get; set; }
    BlockModelShadowMapMode? ShadowMapMode { get; set; }
}
