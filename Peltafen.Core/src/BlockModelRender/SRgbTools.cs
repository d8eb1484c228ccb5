/*
 * Converts colour channels between sRGB and linear light using the sRGB transfer curves. X, Y and
 * Z are converted, and W passes through unchanged.
 */
using System.Numerics;

namespace Peltafen.Core.BlockModelRender;

public static class SRgbTools
{
    private static Vector4 Compand(Vector4 v, Func<double, double, double> f) =>
        new((float)f(v.X, 0), (float)f(v.Y, 0), (float)f(v.Z, 0), v.W);

    private static Func<double, double, double> CompressFunction =>
        (d, _) => d <= 0.0031308049535603713d ? d * 12.92d : (1.055d * Math.Pow(d, 1 / 2.4d)) - 0.055d;

    /// <summary>
    /// Example: 0.5 expands to ((0.5 + 0.055) / 1.055)^2.4, which is about 0.214.
    /// </summary>
    private static Func<double, double, double> ExpandFunction =>
        (d, _) => d <= 0.04045d ? d / 12.92d : Math.Pow((d + 0.055d) / 1.055d, 2.4d);

    public static Vector4 SRgbToLinear(Vector4 value) => Compand(value, ExpandFunction);

    public static Vector4 LinearToSRgb(Vector4 value) => Compand(value, CompressFunction);
}
