/*
 * Stores a hue, saturation and lightness triple and clamps every value it is given, both in the
 * constructor and in the setters, through ApplyConstraints. Hue is held to 0..360, and saturation
 * and lightness are held to 0..1. Equality compares the three stored doubles exactly, and the hash
 * combines the same three values.
 */
namespace Peltafen.Core.Render.Graphics;

public struct HslColor
{
    /// <param name="lightness">Needs value 0...1, eg 128 = 0.5</param>
    public HslColor(double hue, double saturation, double lightness)
    {
        // Out-of-range input is clamped rather than rejected, so a hue of 400 becomes 360 and a
        // lightness of -0.2 becomes 0.
        _hue = ApplyConstraints(hue, 0.0, 360.0);
        _saturation = ApplyConstraints(saturation, 0.0, 1.0);
        _lightness = ApplyConstraints(lightness, 0.0, 1.0);
    }

    public override string ToString()
    {
        return "(" + Hue + ", " + Saturation + ", " + Lightness + ")";
    }

    private double _hue;
    public double Hue
    {
        get => _hue;
        set => _hue = ApplyConstraints(value, 0.0, 360.0);
    }

    private double _lightness;

    public double Lightness
    {
        get => _lightness;
        set => _lightness = ApplyConstraints(value, 0.0, 1.0);
    }

    private double _saturation;

    public double Saturation
    {
        get => _saturation;
        set => _saturation = ApplyConstraints(value, 0.0, 1.0);
    }

    /// <summary>
    /// Components are compared exactly, so two colours that differ only by floating-point rounding
    /// are not equal.
    /// </summary>
    public static bool operator ==(HslColor item1, HslColor item2)
    {
        return item1.Hue.Equals(item2.Hue) && item1.Saturation.Equals(item2.Saturation) &&
               item1.Lightness.Equals(item2.Lightness);
    }

    public static bool operator !=(HslColor item1, HslColor item2)
    {
        return !(item1 == item2);
    }

    public override bool Equals(object obj)
    {
        if (obj is not HslColor color) return false;
        return this == color;
    }

    public override int GetHashCode()
    {
        // Equal colours hold identical doubles, so XOR-ing the three component hashes gives them
        // equal hashes, as Equals requires.
        return Hue.GetHashCode() ^ Saturation.GetHashCode() ^ Lightness.GetHashCode();
    }

    /// <summary>
    /// Limits value to the inclusive range min..max; for example (1.5, 0, 1) gives 1 and (-3, 0,
    /// 360) gives 0.
    /// </summary>
    private static double ApplyConstraints(double value, double min, double max)
    {
        if (value > max)
            return max;
        
        if (value < min)
            return min;
        
        return value;
    }
}
