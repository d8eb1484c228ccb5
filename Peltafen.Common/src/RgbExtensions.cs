/*
 * Scales colour brightness and alpha-blends straight-alpha colours, for Rgba32 pixels and Vector4
 * colours.
 */
using SixLabors.ImageSharp.PixelFormats;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Peltafen.Common;

public static class RgbExtensions
{
	/// <summary>
	/// Each channel is multiplied, clamped to 0..255 and then truncated by the cast: 201 at 0.5
	/// gives 100, and 200 at 1.5 gives 255. Alpha is left unchanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void AdjustLightness(this ref Rgba32 rgb, double fraction)
	{
		//Affects color slightly differently than the other version due to rounding
		rgb.R = (byte)Math.Clamp(rgb.R * fraction, 0, 255);
		rgb.G = (byte)Math.Clamp(rgb.G * fraction, 0, 255);
		rgb.B = (byte)Math.Clamp(rgb.B * fraction, 0, 255);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void AdjustLightness(this ref Vector4 rgb, float fraction)
	{
		rgb.X = Math.Clamp(rgb.X * fraction, 0, 1);
		rgb.Y = Math.Clamp(rgb.Y * fraction, 0, 1);
		rgb.Z = Math.Clamp(rgb.Z * fraction, 0, 1);
	}

	/// <summary>
	/// Not clamped and not an extension method, so channels can exceed 1.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void AdjustLightnessScaled(ref Vector4 rgb, float fraction)
	{
		rgb.X = rgb.X * fraction;
		rgb.Y = rgb.Y * fraction;
		rgb.Z = rgb.Z * fraction;
	}

	/// <summary>
	/// Alpha blends the two given straight-alpha vectors.
	/// </summary>
	/// <param name="back">The backdrop.</param>
	/// <param name="front">The front object.</param>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector4 AlphaBlendStraight(Vector4 back, Vector4 front)
	{
		float aBack = back.W;
		float aFore = front.W;
		float temp = 1 - aFore;

		// DA, the destination alpha.
		float outA = aFore + (aBack * temp);
		// Returned early so the divisions below never divide by zero.
		if (outA == 0)
		{
			return Vector4.Zero;
		}

		// Colours are weighted by their alphas and renormalised by the output alpha. An opaque
		// back and a half-transparent front give outA 1 and the average of the two colours.
		float outX = ((front.X * aFore) + (back.X * aBack * temp)) / outA;
		float outY = ((front.Y * aFore) + (back.Y * aBack * temp)) / outA;
		float outZ = ((front.Z * aFore) + (back.Z * aBack * temp)) / outA;
		return new Vector4(outX, outY, outZ, outA);
	}
}
