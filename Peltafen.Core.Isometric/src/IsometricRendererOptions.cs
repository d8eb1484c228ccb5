/*
 * Rendering settings with their defaults. Ambient occlusion, top-edge light, shadows and variants
 * start off, while gamma, midtone exponent and AO strength start at 1. Water is limited to a
 * visible depth of 12 with 12 for smooth fading, and the sun sits at 60 degrees altitude and 120
 * degrees direction.
 */
namespace Peltafen.Core.Isometric;

public class IsometricRendererOptions
{
    public double Gamma { get; set; } = 1;
    public double MidtoneExponent { get; set; } = 1;
    public bool UseAmbientOcclusion { get; set; }
    public double AmbientOcclusionStrength { get; set; } = 1;
    public bool UseTopEdgeLight { get; set; }
    public int HorizontalTintSmoothingRadius { get; set; }
    public int VerticalTintSmoothingRadius { get; set; }
    /// <summary>
    /// MidtoneFactor, Contrast and both tint smoothing radii default to 0.
    /// </summary>
    public double MidtoneFactor { get; set; }
    public double Contrast { get; set; }
    public bool UseShadows { get; set; }
    public double WaterTransparency { get; set; } = 1;
    public bool WaterUseDepthLimit { get; set; } = true;
    public int WaterVisibleDepth { get; set; } = 12;
    public int WaterSmoothFading { get; set; } = 12;
    public double TopEdgeLightStrength { get; set; } = 0.15;
    public double TopEdgeLightWidth { get; set; } = 8;
    public double SunAltitudeAngle { get; set; } = 60;
    public double SunDirectionAngle { get; set; } = 120;
    public double ShadowStrength { get; set; } = 0.3;
    public FlatShadingStyle FlatShadingStyle { get; set; } = FlatShadingStyle.SunAligned;
    public BlockModelShadowMapMode ShadowMapMode { get; set; }
    public bool UseVariants { get; set; }
}
