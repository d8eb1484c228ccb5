/*
 * Entity with the terrain renderer's options: underground, night and shadow flags, sun angles,
 * water blending, darkening and shading, altitude levels, glass and barrier opacity, shadow mode
 * and opacities, coloring and water heightmap modes, and optional gradients. Every member is
 * nullable, and it extends INotifyPropertyChanged so observers can follow edits to single values.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IRendererSettings : System.ComponentModel.INotifyPropertyChanged
{
    bool? TransparentUnderground { get; set; }
    bool? NightMode { get; set; }
    bool? Shadows { get; set; }
    double? SunAltitudeAngle { get; set; }
    double? SunDirectionAngle { get; set; }
    string? UnknownBlocksAs { get; set; }
    double? ShadowStrength { get; set; }
    int? WaterVisibilityRange { get; set; }
    double? WaterBlendingStrength { get; set; }
    /// <summary>
    /// Water blending, darkening and shading each come as one strength with a start and a range.
    /// </summary>
    int? WaterBlendingFadeStart { get; set; }
    int? WaterBlendingFadeRange { get; set; }
    double? WaterDarkeningStrength { get; set; }
    int? WaterDarkeningStart { get; set; }
    int? WaterDarkeningRange { get; set; }
    double? WaterShadingStrength { get; set; }
    int? WaterShadingFadeStart { get; set; }
    int? WaterShadingFadeRange { get; set; }
    int? AltitudeMax { get; set; }
    int? AltitudeMin { get; set; }
    int? AltitudeMountain { get; set; }
    int? AltitudeSea { get; set; }
    bool? InhabitedChunksOnly { get; set; }
    bool? UseBlockModels { get; set; }
    int? GlassOpacity { get; set; }
    int? BarrierOpacity { get; set; }
    ShadowMode? ShadowMode { get; set; }
    double? ShadowWaterOpacity { get; set; }
    double? ShadowFoliageOpacity { get; set; }
    bool? ShadowOpacitySmoothing { get; set; }
    bool? UseElevationShading { get; set; }
    bool? UseCaveEnhancements { get; set; }
    ColoringMode? ColoringMode { get; set; }
    /// <summary>
    /// Its values Same, Heightmap and Depthmap line up by name with the water heightmap and
    /// depthmap gradients below.
    /// </summary>
    WaterHeightmapMode? WaterHeightmapMode { get; set; }
    IStylesheetGradient? HeightmapGradient { get; set; }
    IStylesheetGradient? WaterHeightmapGradient { get; set; }
    IStylesheetGradient? WaterDepthmapGradient { get; set; }
}
