/*
 * Holds the adjustable settings for isometric terrain rendering: lighting, shading, tint
 * smoothing, color adjustment, water display, sun position, shadows and variants, with defaults
 * set in the initializers.
 */
using Peltafen.Core.Model.Workspaces;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class IsometricRendererOptions
{
    public bool UseAmbientOcclusion { get; set; }
    public bool UseTopEdgeLight { get; set; }
    public double TopEdgeLightStrength { get; set; } = .15;
    public double TopEdgeLightWidth { get; set; } = 8;
    /// <summary>
    /// Radii in blocks. When both are 0, tints are resolved directly from each block's biome
    /// without averaging.
    /// </summary>
    public int HorizontalTintSmoothingRadius { get; set; }
    public int VerticalTintSmoothingRadius { get; set; }
    public double Gamma { get; set; } = 1;
    public double MidtoneExponent { get; set; } = 1;
    public double MidtoneFactor { get; set; }
    public double Contrast { get; set; }
    public double WaterTransparency { get; set; } = 1;
    public bool WaterUseDepthLimit { get; set; } = true;
    public int WaterVisibleDepth { get; set; } = 12;
    public int WaterSmoothFading { get; set; } = 12;
    public double SunAltitudeAngle { get; set; } = 60;
    public double SunDirectionAngle { get; set; } = 120;

    public bool UseShadows { get; set; }
    public double ShadowStrength { get; set; } = .3; // 0 to 1
    public double AmbientOcclusionStrength { get; set; } = 1; // 0 to 1
    public FlatShadingStyle FlatShadingStyle { get; set; } = FlatShadingStyle.SunAligned;
    /// <summary>
    /// When false, every block uses its first image variant.
    /// </summary>
    public bool UseVariants { get; set; }
}
