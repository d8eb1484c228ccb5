using SixLabors.ImageSharp.ColorProfiles.Companding;
using System.Numerics;

namespace Peltafen.Core.BlockModelRender;

public static class SRgbTools
{
    private class TableKey;
    private static readonly float[] expandTable = CompandingUtilities.GetExpandLookupTable<TableKey>(ExpandFunction, 0);
    private static readonly float[] compressTable = CompandingUtilities.GetCompressLookupTable<TableKey>(CompressFunction, 0);

    private static Func<double, double, double> CompressFunction =>
        (d, _) => d <= 0.0031308049535603713d ? d * 12.92d : (1.055d * Math.Pow(d, 1 / 2.4d)) - 0.055d;

    private static Func<double, double, double> ExpandFunction =>
        (d, _) => d <= 0.04045d ? d / 12.92d : Math.Pow((d + 0.055d) / 1.055d, 2.4d);

    public static Vector4 SRgbToLinear(Vector4 value) => CompandingUtilities.Compand(value, expandTable);

    public static Vector4 LinearToSRgb(Vector4 value) => CompandingUtilities.Compand(value, compressTable);
}
