using System;
using System.Numerics;

namespace Peltafen.Core.Render.Terrain
{
    public static class ColorLighting
    {
        /// <summary>
        /// Returns a light vector whose contribution has been mutated by the input filter, using
        /// brightness as the strength param of the filter.
        /// </summary>
        public static Vector3 GetFilteredLight(Vector3 light, Vector4 filter)
        {
            // Both colors are converted to linear space so that the multiply acts on light
            // intensity. The result is then converted back to sRGB.
            var linearLight = SrgbToLinear(light);
            var linearFilter = SrgbToLinear(new Vector3(filter.X, filter.Y, filter.Z));
            var filterStrength = Math.Clamp(filter.W, 0f, 1f);
            // The strength blends from white (no change) at 0 to the full filter color at 1. With
            // W = 0.5 and a pure red filter, the tint is (1, 0.5, 0.5).
            var tint = Vector3.One * (1f - filterStrength) + linearFilter * filterStrength;
            return LinearToSrgb(linearLight * tint);
        }

        /// <summary>
        /// Returns an object color whose visible contribution has been clamped down by the
        /// input light, brightness is not mutated by this operation.
        /// </summary>
        public static Vector4 GetPerceptibleColor(Vector3 light, Vector4 objectColor)
        {
            var linearLight = SrgbToLinear(light);
            var linearObject = SrgbToLinear(new Vector3(objectColor.X, objectColor.Y, objectColor.Z));
            // Only RGB is lit and gamma-converted. Alpha is clamped and passed through.
            return new Vector4(
                    LinearToSrgb(linearLight * linearObject),
                    Math.Clamp(objectColor.W, 0f, 1f));
        }

        public static Vector3 SrgbToLinear(Vector3 value)
        {
            return new Vector3(SrgbToLinear(value.X), SrgbToLinear(value.Y), SrgbToLinear(value.Z));
        }

        public static Vector3 LinearToSrgb(Vector3 value)
        {
            return new Vector3(LinearToSrgb(value.X), LinearToSrgb(value.Y), LinearToSrgb(value.Z));
        }

        static float SrgbToLinear(float value)
        {
            // Clamping first means a negative channel never reaches MathF.Pow, where a negative
            // base would give NaN.
            value = Math.Clamp(value, 0f, 1f);
            return value <= 0.04045f
                ? value / 12.92f
                : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
        }

        static float LinearToSrgb(float value)
        {
            value = Math.Clamp(value, 0f, 1f);
            return value <= 0.0031308f
                ? value * 12.92f
                : 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;
        }
    }
}
