/*
 * Multiplies an sRGB colour by an sRGB filter in linear light and returns the result in sRGB.
 * Channels are clamped to 0..1 in both conversions, so out-of-range values saturate.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Peltafen.Common;

public static class ColorLighting
{
	public static Vector3 GetFilteredLight(Vector3 baseColor, Vector4 filter)
	{
		var linearBase = SrgbToLinear(baseColor);
		var linearFilter = SrgbToLinear(new Vector3(filter.X, filter.Y, filter.Z));
		var alpha = Math.Clamp(filter.W, 0, 1);

		// Alpha fades the filter toward white. Alpha 0 leaves the base unchanged and alpha 1
		// applies the filter fully; a 0.5 channel (about 0.214 linear) at alpha 0.5 gives a factor
		// of 0.607.
		var finalFilter = Vector3.One * (1 - alpha) + linearFilter * alpha;

		var result = linearBase * finalFilter;

		return LinearToSrgb(result);
	}

	public static Vector4 GetPerceptibleColor(Vector3 baseColor, Vector4 filter)
	{
		var linearBase = SrgbToLinear(baseColor);
		var linearFilter = SrgbToLinear(new Vector3(
			filter.X, filter.Y, filter.Z));

		var result = linearBase * linearFilter;

		// Here the filter is always applied in full, and its clamped alpha is returned as W.
		return new Vector4(
			LinearToSrgb(result),
			Math.Clamp(filter.W, 0, 1)
		);
	}

	//aka sRGB EOTF
	public static Vector3 SrgbToLinear(Vector3 color)
	{
		return new Vector3(
			SrgbToLinear(color.X),
			SrgbToLinear(color.Y),
			SrgbToLinear(color.Z)
		);
	}

	// aka sRGB EOTF^-1
	public static Vector3 LinearToSrgb(Vector3 color)
	{
		return new Vector3(
			LinearToSrgb(color.X),
			LinearToSrgb(color.Y),
			LinearToSrgb(color.Z)
		);
	}

	private static float SrgbToLinear(float c)
	{
		c = Math.Clamp(c, 0f, 1f);
		return c <= 0.04045f
			? c / 12.92f
			: MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
	}

	//aka sRGB EOTF^-1
	private static float LinearToSrgb(float c)
	{
		c = Math.Clamp(c, 0f, 1f);
		return c <= 0.0031308f
			? c * 12.92f
			: 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
	}
}
