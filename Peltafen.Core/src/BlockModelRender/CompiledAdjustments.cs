/*
 * Precomputes a 65,536-entry lookup table for a tone curve (midtone lift, then gamma, then
 * contrast) and applies it to the colour channels of a Vector4.
 */
using System;

namespace Peltafen.Core.BlockModelRender;

public class CompiledAdjustments
{
    private readonly float[] _mapping;
    private readonly bool _isPassthrough;

    public CompiledAdjustments(float gamma, float contrast, float midtoneFactor,
        float midtoneExponent)
    {
        var g = 1.0f / gamma;
        var c = contrast + 1;

        // Gamma 1, contrast 0 and midtone factor 0 make the curve the identity, so no table is
        // built.
        _isPassthrough = g == 1 && c == 1 && midtoneFactor == 0;

        if (_isPassthrough)
        {
            _mapping = [];
            return;
        }

        _mapping = new float[65536];

        for (var level = 0; level < 65536; level++)
        {
            var v = level / 65535.0d;

            // 4v(1 - v) is 0 at black and white and 1 at v = 0.5, so the midtone term moves the
            // middle tones most. Example: gamma 2 gives exponent 0.5, which turns 0.25 into 0.5.
            var mid = 4.0d * v * (1.0d - v);
            v = Math.Clamp(v + midtoneFactor * Math.Pow(mid, midtoneExponent), 0.0d, 1.0d);

            v = Math.Pow(v, g);

            v = Math.Clamp(c * (v - 0.5d) + 0.5d, 0.0d, 1.0d);

            _mapping[level] = (float)v;
        }
    }

    /// <summary>
    /// Maps X, Y and Z through the table and leaves W alone. Each channel must lie in 0..1, since
    /// any other value gives an index outside the table. Values are truncated, so 0.5 lands on
    /// level 32767.
    /// </summary>
    public void AdjustStraight(ref System.Numerics.Vector4 value)
    {
        if (_isPassthrough)
        {
            return;
        }

        value.X = _mapping[(int)(value.X * 65535)];
        value.Y = _mapping[(int)(value.Y * 65535)];
        value.Z = _mapping[(int)(value.Z * 65535)];
    }
}
