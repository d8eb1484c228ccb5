/*
 * Turns the named colours, gradients and curves of a list of stylesheets into ready-to-use values
 * and lookup tables. An id is searched across all stylesheets in order, and the first match wins.
 * Each result, including a failed lookup stored as null, is cached per id in a concurrent
 * dictionary, so repeated references reuse one table. The Get methods return an empty Optional for
 * a null id, meaning "not set". For the id "!" they return a present Optional holding null,
 * meaning an explicit "none".
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using MathNet.Numerics.Interpolation;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Parsers;
using Peltafen.Core.Render.Graphics;

namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public partial class StylesheetCompilationContext
{
    private readonly IReadOnlyList<IStylesheet> _stylesheets;

    public StylesheetCompilationContext(IReadOnlyList<IStylesheet> stylesheets)
    {
        _stylesheets = stylesheets;
    }

    private readonly ConcurrentDictionary<string, CompiledGradient<Rgba32>?> _gradients = [];
    private readonly ConcurrentDictionary<string, CompiledGradient<double>?> _curves = [];
    private readonly ConcurrentDictionary<string, Rgba32?> _colors = [];

    /// <summary>
    /// Samples a piecewise-linear curve at every integer X from the smallest to the largest point,
    /// keeping the first point for each duplicate X. For example, points (0,0) and (10,1) give 11
    /// values, with x=5 mapped to 0.5. MinY records the X of the first entry. Steps[0] throws when
    /// the curve has no points.
    /// </summary>
    public static CompiledGradient<double> GenerateCurveMapping(IStylesheetCurve curve)
    {
        var steps = curve.Points.DistinctBy(g => g.X).OrderBy(g => g.X).ToList();
        var stepCount = steps.Count;

        var minX = steps[0].X;
        var maxX = steps[^1].X;

        var curveMapping = new double[maxX - minX + 1];

        var xs = new double[stepCount + 4];
        var ys = new double[stepCount + 4];

        var i = 2;
        foreach (var step in steps)
        {
            xs[i] = step.X;
            ys[i] = step.Fx;
            i++;
        }

        // Two extra points on each side, 64 and 128 beyond the ends, repeat the edge values. This
        // keeps the spline flat past the ends and gives it enough points even when the curve has
        // only one.
        xs[0] = minX - 128;
        xs[1] = minX - 64;
        ys[0] = ys[2];
        ys[1] = ys[2];

        xs[stepCount + 2] = maxX + 64;
        xs[stepCount + 3] = maxX + 128;
        ys[stepCount + 2] = ys[stepCount + 1];
        ys[stepCount + 3] = ys[stepCount + 1];

        var spline = LinearSpline.InterpolateSorted(xs, ys);
        for (var y = minX; y <= maxX; y++)
        {
            var value = spline.Interpolate(y);
            curveMapping[y - minX] = value;
        }

        return new CompiledGradient<double>
        {
            Values = curveMapping,
            MinY = minX
        };
    }

    /// <summary>
    /// Deduplicates steps by position, keeping the first, and sorts them. Each step's colour is
    /// resolved, falling back to opaque magenta when it cannot be resolved, and its optional
    /// opacity percentage is applied. The step range, truncated to integers, is then expanded into
    /// a table with one colour per integer position.
    /// </summary>
    public CompiledGradient<T> GenerateGradient<T>(IStylesheetGradient gradient)
        where T : unmanaged, IPixel<T>
    {
        var steps = gradient.Steps
            .DistinctBy(g => g.Position)
            .OrderBy(g => g.Position)
            .Select(g =>
            {
                var position = g.Position;
                var color = LookupColor(g.Color, out var clr) ? clr : new Rgba32(255, 0, 255);
                return (position, ApplyOpacity(color, (int?)g.Opacity));
            })
            .ToList();

        var minY = (int)steps[0].position;
        var maxY = (int)steps[^1].position;
        return new CompiledGradient<T>
        {
            MinY = minY,
            Values = GenerateGradient<T>(steps, minY, maxY)
        };
    }

    /// <summary>
    /// Fills one colour for each integer y from minY to maxY by blending between the last step at
    /// or below y and the next step. For example, red at 0 and blue at 10 give an even mix at y=5.
    /// Past the last step, both ends are the same step, so the colour stays flat. The steps must be
    /// sorted by position and non-empty.
    /// </summary>
    public static T[] GenerateGradient<T>(IReadOnlyList<(double Position, Rgba32 Color)> steps, int minY, int maxY)
        where T : unmanaged, IPixel<T>
    {
        var values = new T[maxY - minY + 1];
        var s = 0;
        for (var y = minY; y <= maxY; y++)
        {
            while (s < steps.Count - 1 && steps[s + 1].Position <= y) s++;
            var from = steps[s];
            var to = s < steps.Count - 1 ? steps[s + 1] : from;
            // The weight is clamped to 0..1, and it is 0 when both steps share a position, which
            // avoids dividing by zero.
            var t = to.Position > from.Position ? (float)Math.Clamp((y - from.Position) / (to.Position - from.Position), 0, 1) : 0f;
            values[y - minY].FromVector4(System.Numerics.Vector4.Lerp(from.Color.ToVector4(), to.Color.ToVector4(), t));
        }

        return values;
    }

    /// <summary>
    /// Tries, in order, the keyword "transparent" (in any case), a literal colour syntax, and then
    /// a stylesheet colour with this id. A stylesheet colour's value is resolved through this same
    /// method, so one named colour may refer to another. On failure the colour is default and the
    /// result is false.
    /// </summary>
    public bool LookupColor(string colorId, out Rgba32 color)
    {
        if (string.Equals(colorId, "transparent", StringComparison.InvariantCultureIgnoreCase))
        {
            color = SixLabors.ImageSharp.Color.Transparent.ToPixel<Rgba32>();
            return true;
        }

        if (ParseColor(colorId, out color))
        {
            return true;
        }

        var styleColor = _stylesheets
            .SelectMany(s => s.Colors)
            .FirstOrDefault(c => c.Id == colorId);
        if (styleColor != null)
        {
            return LookupColor(styleColor.Value, out color);
        }

        color = default;
        return false;
    }

    public static Rgba32? ParseColor(string? text)
    {
        if (text == null)
        {
            return null;
        }

        return ParseColor(text, out var color) ? color : null;
    }

    /// <summary>
    /// Accepts RGB, HSL or HSLA text. For HSLA, the parsed opacity byte overwrites the converted
    /// colour's alpha.
    /// </summary>
    public static bool ParseColor(string text, out Rgba32 color)
    {
        if (ColorParser.TryParseRgb(text, out color))
        {
            return true;
        }

        if (ColorParser.TryParseHsl(text, out var hslColor))
        {
            color = hslColor.ToRgba32();
            return true;
        }

        if (ColorParser.TryParseHsla(text, out var opacityHslColor, out var opacity))
        {
            color = opacityHslColor.ToRgba32();
            color.A = opacity;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null opacity keeps the colour's own alpha; otherwise the percentage is scaled to 0..255,
    /// so 50 gives 127.
    /// </summary>
    private static Rgba32 ApplyOpacity<T>(T color, int? opacity)
        where T : IPixel
    {
        Rgba32 rgba = default;
        color.ToRgba32(ref rgba);
        rgba.A = opacity is null ? rgba.A : (byte)Math.Clamp((opacity.Value / 100.0) * 255.0, 0.0, 255.0);
        return rgba;
    }

    private bool FindCurve(string curveId, [NotNullWhen(true)] out IStylesheetCurve? curve)
    {
        // If no stylesheet list was given, the null-conditional leaves found as null, and the
        // lookup reports not found.
        var found = _stylesheets?.SelectMany(s => s.Curves).FirstOrDefault(c => c.Id == curveId);
        if (found != null)
        {
            curve = found;
            return true;
        }

        curve = null;
        return false;
    }

    private bool FindGradient(string gradientId, [NotNullWhen(true)] out IStylesheetGradient? gradient)
    {
        var found = _stylesheets?.SelectMany(s => s.Gradients).FirstOrDefault(g => g.Id == gradientId);
        if (found != null)
        {
            gradient = found;
            return true;
        }

        gradient = null;
        return false;
    }

    public Optional<CompiledGradient<double>?> GetCurve(string? curveId)
    {
        if (curveId == null)
        {
            return Optional.Empty<CompiledGradient<double>>();
        }

        if (curveId == "!")
        {
            return new Optional<CompiledGradient<double>?>(null);
        }

        // An id that matches no curve is cached as null, so it returns a present Optional holding
        // null, just like "!".
        return _curves.GetOrAdd(curveId, c => FindCurve(c, out var curve) ? GenerateCurveMapping(curve) : null);
    }

    public Optional<CompiledGradient<Rgba32>?> GetGradient(string? gradientId)
    {
        if (gradientId == null)
        {
            return Optional.Empty<CompiledGradient<Rgba32>>();
        }

        if (gradientId == "!")
        {
            return new Optional<CompiledGradient<Rgba32>?>(null);
        }

        return _gradients.GetOrAdd(gradientId,
            g => FindGradient(g, out var gradient) ? GenerateGradient<Rgba32>(gradient) : null);
    }

    public Optional<Rgba32?> GetColor(string? value)
    {
        if (value == null)
        {
            return Optional.Empty<Rgba32?>();
        }

        if (value == "!")
        {
            return new Optional<Rgba32?>(null);
        }

        // Colours are cached by the raw text, so a literal colour such as an RGB string is parsed
        // once per distinct spelling.
        return _colors.GetOrAdd(value, v => LookupColor(v, out var rgba32) ? rgba32 : null);
    }
}
