/*
 * Turns IsometricRendererOptions into the float and int values the viewport renderer reads,
 * copying contrast, gamma, midtone, water, shadow, ambient occlusion and top-edge-light settings
 * and compiling two adjustment sets. All values are set once in the constructor and exposed only
 * through getters.
 */
namespace Peltafen.Core.Isometric;

public class IsometricViewportRendererOptions
{
	public IsometricViewportRendererOptions(IsometricRendererOptions options)
	{
		Contrast = (float)options.Contrast;
		Gamma = (float)options.Gamma;
		// ShadowStrength and AmbientOcclusionStrength are stored under the names ShadowFactor and
		// AmbientOcclusionFactor.
		MidtoneFactor = (float)options.MidtoneFactor;
		MidtoneExponent = (float)options.MidtoneExponent;
		WaterTransparency = (float)options.WaterTransparency;
		WaterUseDepthLimit = options.WaterUseDepthLimit;
		WaterVisibleDepth = options.WaterVisibleDepth;
		WaterSmoothFading = options.WaterSmoothFading;
		ShadowFactor = (float)options.ShadowStrength;
		AmbientOcclusionFactor = (float)options.AmbientOcclusionStrength;
		_useTopEdgeLight = options.UseTopEdgeLight;
		TopEdgeLightStrength = (float)options.TopEdgeLightStrength;
		TopEdgeLightWidth = (float)options.TopEdgeLightWidth;
		// TextureAdjustment uses only the midtone values and FinalAdjustment only gamma and
		// contrast, with fixed constants in the other slots; both read properties assigned above,
		// so they must stay after those assignments.
		TextureAdjustment = new(1, 0, MidtoneFactor, MidtoneExponent);
		FinalAdjustment = new(Gamma, Contrast, 0, 1);
		_sunDirectionAngle = options.SunDirectionAngle;
	}

	public CompiledAdjustments FinalAdjustment { get; }

	public CompiledAdjustments TextureAdjustment { get; }

	public float Contrast { get; }

	public float MidtoneFactor { get; }

	public float Gamma { get; } = 1;

	public float MidtoneExponent { get; } = 1;

	public float WaterTransparency { get; } = 1;

	public bool WaterUseDepthLimit { get; } = true;

	public int WaterVisibleDepth { get; } = 12;

	public int WaterSmoothFading { get; } = 12;

	public float ShadowFactor { get; } = 0.25f;

	public float AmbientOcclusionFactor { get; } = 1;

	public float TopEdgeLightStrength { get; } = 0.15f;

	public float TopEdgeLightWidth { get; } = 2f;

	readonly bool _useTopEdgeLight;

	readonly double _sunDirectionAngle = 150.0;
}
