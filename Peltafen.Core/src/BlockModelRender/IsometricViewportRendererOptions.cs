/*
 * Holds the lighting, tone and water settings the viewport renderer reads, either as the defaults
 * below or copied from an IsometricRendererOptions with doubles narrowed to float. Both
 * constructors precompute a texture adjustment from the midtone settings and a final adjustment
 * from gamma and contrast.
 */
using Peltafen.Core.BlockModelRender.ImageSource;

namespace Peltafen.Core.BlockModelRender;

public class IsometricViewportRendererOptions
{
    public float AmbientOcclusionFactor { get; } = 1.0f;
    public float TopEdgeLightStrength { get; } = 0.15f;
    public float TopEdgeLightWidth { get; } = 2.0f;
    public float ShadowFactor { get; } = 0.25f;
    public double SunDirectionAngle { get; } = 150.0;
    public float Gamma { get; } = 1;
    public float MidtoneExponent { get; } = 1;
    public float WaterTransparency { get; } = 1;
    public bool WaterUseDepthLimit { get; } = true;
    public int WaterVisibleDepth { get; } = 12;
    public int WaterSmoothFading { get; } = 12;

    /// <summary>
    /// Here Contrast and MidtoneFactor stay at 0 and UseTopEdgeLight stays false, so the compiled
    /// adjustments use those values.
    /// </summary>
    public IsometricViewportRendererOptions()
    {
        TextureAdjustment = new CompiledAdjustments(1.0f, 0.0f, MidtoneFactor, MidtoneExponent);
        FinalAdjustment = new CompiledAdjustments(Gamma, Contrast, 0.0f, 1.0f);
    }

    public IsometricViewportRendererOptions(IsometricRendererOptions options)
    {
        Contrast = (float)options.Contrast;
        Gamma = (float)options.Gamma;
        MidtoneFactor = (float)options.MidtoneFactor;
        MidtoneExponent = (float)options.MidtoneExponent;
        WaterTransparency = (float)options.WaterTransparency;
        WaterUseDepthLimit = options.WaterUseDepthLimit;
        WaterVisibleDepth = options.WaterVisibleDepth;
        WaterSmoothFading = options.WaterSmoothFading;
        // ShadowFactor and AmbientOcclusionFactor take the strength settings of the source
        // options.
        ShadowFactor = (float)options.ShadowStrength;
        AmbientOcclusionFactor = (float)options.AmbientOcclusionStrength;
        UseTopEdgeLight = options.UseTopEdgeLight;
        TopEdgeLightStrength = (float)options.TopEdgeLightStrength;
        TopEdgeLightWidth = (float)options.TopEdgeLightWidth;

        // The adjustments are built only after Contrast, Gamma and the midtone values have been
        // copied; building them earlier would capture the defaults instead.
        TextureAdjustment = new CompiledAdjustments(1.0f, 0.0f, MidtoneFactor, MidtoneExponent);
        FinalAdjustment = new CompiledAdjustments(Gamma, Contrast, 0.0f, 1.0f);

        SunDirectionAngle = options.SunDirectionAngle;
    }

    public bool UseTopEdgeLight { get; }

    public CompiledAdjustments FinalAdjustment { get; }

    public CompiledAdjustments TextureAdjustment { get; }

    public float Contrast { get; }

    public float MidtoneFactor { get; }
}
