/*
 * Stores a colour as four half-precision channels and converts it channel by channel to and from a
 * float Vector4 in R, G, B, A order.
 */
using System.Numerics;

namespace Peltafen.Core.Render.Graphics;

/// <summary>A colour with half-precision channels, 0..1.</summary>
public struct RgbaHalf
{
    public Half R;
    public Half G;
    public Half B;
    public Half A;

    public Vector4 ToScaledVector4() => new((float)R, (float)G, (float)B, (float)A);

    public static RgbaHalf FromScaledVector4(Vector4 v) => new() { R = (Half)v.X, G = (Half)v.Y, B = (Half)v.Z, A = (Half)v.W };
}
