/*
 * Precomputes a lookup table that maps a colour channel through contrast, gamma and midtone steps.
 * AdjustStraight then replaces X, Y and Z by table lookups and leaves W untouched.
 */
using System.Numerics;

namespace Peltafen.Core.Isometric;

public class CompiledAdjustments
{
    private readonly float[] _mapping;
    private readonly bool _isPassthrough;

    public CompiledAdjustments(float gamma, float midtone, float contrast, float power)
    {
        var invGamma = 1 / gamma;
        var midtoneMultiplier = midtone + 1.0f;

        // With no gamma change, a midtone multiplier of 1 and zero contrast, every step is the
        // identity, so no table is built and power has no effect.
        _isPassthrough = invGamma == 1 && midtoneMultiplier == 1 && contrast == 0;
        if (_isPassthrough)
        {
            _mapping = [];
            return;
        }

        // 3 * 65536 entries cover inputs from -1 up to just under 2 in steps of 1/65535.
        _mapping = new float[0x10000 * 3];

        // Entry i holds the result for (i - 65536) / 65535, so input c is found at (int)(c *
        // 65535) + 65536. Example: c = 0.5 gives 32767 + 65536 = 98303.
        var v = -65536; // -65536..131071
        for (var i = 0; i < _mapping.Length; i++)
        {
            var value = v++ / (double)0xFFFF;
            // 4v(1 - v) is 1 at v = 0.5 and 0 at 0 and 1, so contrast pushes midtones most.
            // Math.Max keeps Pow from getting a negative base for inputs outside 0..1.
            value = Math.Clamp(value + contrast * Math.Pow(Math.Max(0, 4 * value * (1 - value)), power), 0, 1);

            value = Math.Pow(value, invGamma);

            // Scales the distance from 0.5 by midtoneMultiplier, then clamps to 0..1.
            value = Math.Clamp(midtoneMultiplier * (value - 0.5) + 0.5, 0, 1);
            _mapping[i] = (float)value;
        }
    }

    public void AdjustStraight(ref Vector4 value)
    {
        if (_isPassthrough) return;

        // Truncates toward zero, and channel values outside the table's -1..2 range fall outside
        // the array.
        value.X = _mapping[(int)(value.X * 0xFFFF) + 0x10000];
        value.Y = _mapping[(int)(value.Y * 0xFFFF) + 0x10000];
        value.Z = _mapping[(int)(value.Z * 0xFFFF) + 0x10000];
    }
}
