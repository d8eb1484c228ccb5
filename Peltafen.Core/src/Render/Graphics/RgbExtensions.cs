using SixLabors.ImageSharp.PixelFormats;
using System.Numerics;
using System;
using System.Runtime.CompilerServices;

namespace Peltafen.Core.Render.Graphics
{
    public static class RgbExtensions
    {
        /// <summary>
        /// Alpha is untouched. Clamping before the byte cast keeps the value from wrapping: 200 ×
        /// 1.5 becomes 255, not 44.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AdjustLightness(this ref Rgba32 color, double factor)
        {
            color.R = (byte)Math.Clamp((color.R * factor), 0, 255);
            color.G = (byte)Math.Clamp((color.G * factor), 0, 255);
            color.B = (byte)Math.Clamp((color.B * factor), 0, 255);
        }

        // THIS SHOULD BE USED WITH AN UNSCALEDVECTOR
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AdjustLightness(this ref Vector4 color, float factor)
        {
            // Clamps to 0..1, so channels must already be in that range.
            color.X = Math.Clamp((color.X * factor), 0, 1);
            color.Y = Math.Clamp((color.Y * factor), 0, 1);
            color.Z = Math.Clamp((color.Z * factor), 0, 1);
        }

        /// <summary>
        /// Scales the color channels of a half-precision color by the given factor,
        /// clamping each channel to the range 0-1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AdjustLightnessX(ref RgbaHalf color, float factor)
        {
            // Working in the scaled vector lets the 0..1 clamp apply regardless of the
            // half-precision storage range. Alpha is preserved.
            Vector4 scaled = color.ToScaledVector4();
            scaled.X = Math.Clamp((scaled.X * factor), 0, 1);
            scaled.Y = Math.Clamp((scaled.Y * factor), 0, 1);
            scaled.Z = Math.Clamp((scaled.Z * factor), 0, 1);
            color = RgbaHalf.FromScaledVector4(scaled);
        }

        // THIS SHOULD BE USED WITH A SCALEDVECTOR <float or byte whatever>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AdjustLightnessScaled(ref Vector4 color, float factor)
        {
            // There is no clamping here, so a factor above 1 can push channels past 1.
            color.X = color.X * factor;
            color.Y = color.Y * factor;
            color.Z = color.Z * factor;
        }
    }
}
