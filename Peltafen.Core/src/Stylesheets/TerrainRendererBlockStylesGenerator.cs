/*
 * Works out the render style of one block for a given state, biome and underground flag by walking
 * every style of every assigned stylesheet in list order. A later matching style overwrites the
 * fields set by earlier ones. Colors, gradients and curves are resolved by id across all
 * stylesheets, and colors can also be parsed directly. Gradients and curves are sampled with Akima
 * splines into one entry per integer position, and these tables are cached in concurrent
 * dictionaries. Stylesheets, MinWorldY and MaxWorldY must be assigned before Generate is called.
 * The out flags tell the caller when styles depend on a state or biome that was not supplied.
 */
using System.Collections.Concurrent;
using MathNet.Numerics.Interpolation;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Graphics;
using Peltafen.Core.Render.Terrain;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.BlockResolver;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Stylesheets;

public class TerrainRendererBlockStylesGenerator
{
    /// <summary>
    /// Keyed by gradient and range, so one gradient used for elevation (MinWorldY..MaxWorldY) and
    /// for depth (0..MaxWorldY-MinWorldY) is cached as two separate tables.
    /// </summary>
    private ConcurrentDictionary<(IStylesheetGradient gradient, int minPos, int maxPos), Rgba32[]> _gradients = new();
    /// <summary>
    /// Same caching scheme as the gradients, for lightness curves. A change to the Y range produces
    /// new keys and does not reuse older tables.
    /// </summary>
    private ConcurrentDictionary<(IStylesheetCurve curve, int minPos, int maxPos), double[]> _curves = new();

    public TerrainRendererBlockStylesGenerator(IResolver<IBlock> blockResolver,
        IResolver<IBiome> biomeResolver,
        IBlockRegistry blockRegistry)
    {
        BlockResolver = blockResolver;
        BiomeResolver = biomeResolver;
        BlockRegistry = blockRegistry;
    }

    public IBlockRegistry BlockRegistry { get; }

    public IResolver<IBlock> BlockResolver { get; }

    public IResolver<IBiome> BiomeResolver { get; }

    /// <summary>
    /// Generate throws while this is null. Generate lets later sheets override earlier ones, but
    /// lookups by id return the first definition in list order.
    /// </summary>
    public IList<IStylesheet> Stylesheets { get; set; }

    /// <summary>
    /// Elevation tables cover MinWorldY..MaxWorldY with index 0 at MinWorldY. For example, -64..320
    /// gives 385 entries, and the depth tables for the same range run 0..384.
    /// </summary>
    public int MinWorldY { get; set; }

    public int MaxWorldY { get; set; }

    /// <summary>
    /// Returns an empty BiomeTints when the provider has none for the biome. A tint that is empty
    /// or fails to resolve leaves that field unset. Foliage is darkened by the factor 144/255, and
    /// grass and water by 240/255.
    /// </summary>
    public BiomeTints GenerateBiomeColors(
        IBiomeTintsProvider tintsProvider,
        IBiome biome)
    {
        var baseTints = tintsProvider.GetBiomeTints(biome);
        var res = new BiomeTints();
        if (baseTints == null)
        {
            return res;
        }

        if (!string.IsNullOrEmpty(baseTints.FoliageTint))
        {
            if (LookupColor(baseTints.FoliageTint, out var color))
            {
                res.Foliage = Tint(144, color);
            }
        }

        if (!string.IsNullOrEmpty(baseTints.GrassTint))
        {
            if (LookupColor(baseTints.GrassTint, out var color))
            {
                res.Grass = Tint(240, color);
            }
        }

        if (!string.IsNullOrEmpty(baseTints.WaterTint))
        {
            if (LookupColor(baseTints.WaterTint, out var color))
            {
                res.Water = Tint(240, color);
            }
        }

        return res;
    }

    /// <summary>
    /// Scales each channel by v/255 and truncates. For example, v=144 and R=200 give 144*200/255 =
    /// 112.94, so R becomes 112. Only R, G and B are passed, so the input alpha is not carried
    /// over.
    /// </summary>
    private static Rgba32 Tint(byte v, Rgba32 c)
    {
        return new Rgba32((byte)(v * c.R / 255.0),
            (byte)(v * c.G / 255.0),
            (byte)(v * c.B / 255.0));
    }

    /// <summary>
    /// Returns null when no matching style set any field. It also returns null when a biome was
    /// passed but no biome-filtered style matched it, or when a state was passed but no
    /// state-conditioned style matched it. hasStateStyles or hasBiomeStyles is set when a style was
    /// skipped only because state or biome was null.
    /// </summary>
    public TerrainRendererBlockStyle Generate(
        IBlock block,
        IBlockState state,
        IBiome biome,
        bool isUnderground,
        out bool hasBiomeStyles,
        out bool hasStateStyles)
    {
        if (Stylesheets == null)
        {
            throw new InvalidOperationException("No stylesheets assigned");
        }

        var match = false;
        var stateMatch = false;

        hasBiomeStyles = hasStateStyles = false;

        // One buffer is reused for every style. The parser fills it for each target, and only the
        // first propertyCount entries belong to the current style.
        var properties =
            new KeyValuePair<BlockProperty, BlockPropertyValue>[16];

        BlockStateParser? blockTargetParser = null;

        TerrainRendererBlockStyle? result = null;

        // The result is created lazily on the first field write. A matching style that sets
        // nothing leaves it null.
        TerrainRendererBlockStyle Res()
        {
            return result ?? (result = new TerrainRendererBlockStyle());
        }

        try
        {
            // The parser is released in the finally block even if parsing or matching throws.
            blockTargetParser = new BlockStateParser(BlockRegistry);

            for (var a = 0; a < Stylesheets.Count; a++)
            {
                var sheet = Stylesheets[a];
                for (var i = 0; i < sheet.Styles.Count; i++)
                {
                    var style = sheet.Styles[i];
                    // A style without a target can never match a block and is skipped.
                    if (string.IsNullOrEmpty(style.Target))
                    {
                        continue;
                    }

                    // When both flags are set, one of these two checks always skips the style.
                    if (style.IsUndergroundOnly && !isUnderground)
                    {
                        continue;
                    }

                    if (style.IsOvergroundOnly && isUnderground)
                    {
                        continue;
                    }

                    // Parses the target text into a block target. It also reports whether the
                    // target carries state conditions and how many property pairs it wrote into
                    // the buffer.
                    var target = blockTargetParser.Parse(
                        style.Target,
                        properties,
                        out var isStylesheetForState,
                        out var propertyCount);

                    if (!BlockResolver.IsTargetMatchItem(target, block))
                    {
                        continue;
                    }

                    if (isStylesheetForState)
                    {
                        // Without a state, a state-conditioned style cannot be checked, so the
                        // caller is only told that such styles exist.
                        if (state == null)
                        {
                            hasStateStyles = true;
                            continue;
                        }

                        // A state-conditioned target with zero properties never applies.
                        if (propertyCount == 0)
                        {
                            continue;
                        }

                        // Despite its name, this stays true only if every parsed property exists
                        // in the state with an equal value. For example, a target of facing=north
                        // against state facing=north keeps it true. Against facing=south, or a
                        // state without facing, it becomes false and the style is skipped.
                        var mismatch = true;
                        for (var s = 0; s < propertyCount; s++)
                        {
                            if (state.Properties.TryGetValue(
                                    properties[s].Key, out var v))
                            {
                                if (v == properties[s].Value)
                                {
                                    continue;
                                }

                                mismatch = false;
                                break;
                            }

                            mismatch = false;
                            break;
                        }

                        if (!mismatch)
                        {
                            continue;
                        }

                        stateMatch = true; // we accept the block state only
                            // if it explicitly matches a given condition.
                    }

                    // A style skipped here contributes no fields. It only raises the flag, so the
                    // caller knows a biome-specific pass is needed.
                    if (!string.IsNullOrEmpty(style.Biome) && biome is null)
                    {
                        // the stylesheet style must have a biome filter,
                        // however the given biome is null, so we need it
                        // later.
                        hasBiomeStyles = true;
                    }
                    else if (string.IsNullOrEmpty(style.Biome) ||
                             BiomeResolver.IsTargetMatchItem(
                                 style.Biome, biome))
                    {
                        if (!string.IsNullOrEmpty(style.Biome) &&
                            biome is not null)
                        {
                            match = true; // we accept the biome only if it
                            // explicitly matches a given condition.
                        }

                        // Each field is written only when this style defines it. Fields it leaves
                        // out keep the values from earlier matching styles.
                        if (!string.IsNullOrWhiteSpace(style.Color))
                        {
                            if (LookupColor(style.Color, out var baseColor))
                            {
                                Res().BaseColor = baseColor;
                            }
                        }

                        if (style.UseBiomeFoliageColor.HasValue)
                        {
                            Res().UseBiomeFoliageColor =
                                style.UseBiomeFoliageColor.Value;
                        }

                        if (style.UseBiomeGrassColor.HasValue)
                        {
                            Res().UseBiomeGrassColor =
                                style.UseBiomeGrassColor.Value;
                        }

                        if (style.UseBiomeWaterColor.HasValue)
                        {
                            Res().UseBiomeWaterColor =
                                style.UseBiomeWaterColor.Value;
                        }

                        // StyleBuilder.Color writes this marker, so a style with a plain color
                        // drops an elevation gradient chosen by an earlier style.
                        if (style.ColorByElevation == "!")
                        {
                            // reset
                            Res().ElevationColors = null;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(
                                    style.ColorByElevation))
                            {
                                // An unknown gradient id changes nothing, so any earlier elevation
                                // table stays.
                                if (LookupGradient(style.ColorByElevation,
                                        out var gradient))
                                {
                                    Res().ElevationColors = GetGradient(
                                        gradient,
                                        MinWorldY, MaxWorldY);
                                }
                            }
                        }

                        if (style.ColorByDepth == "!")
                        {
                            // reset
                            Res().DepthColors = null;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(
                                    style.ColorByDepth))
                            {
                                if (LookupGradient(style.ColorByDepth,
                                        out var gradient))
                                {
                                    // Depth tables are indexed from 0 up to the height of the
                                    // world range rather than by absolute Y.
                                    Res().DepthColors = GetGradient(
                                        gradient,
                                        0,
                                        MaxWorldY - MinWorldY);
                                }
                            }
                        }

                        // Lightness curves have no reset marker. An id that is not found leaves
                        // any table from an earlier style in place.
                        if (!string.IsNullOrWhiteSpace(
                                style.LightnessByElevation))
                        {
                            if (LookupCurve(style.LightnessByElevation,
                                    out var curve))
                            {
                                Res().ElevationLightnessAdjustments =
                                    GetCurveMapping(curve,
                                        MinWorldY, MaxWorldY);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(
                                style.LightnessByDepth))
                        {
                            if (LookupCurve(style.LightnessByDepth,
                                    out var curve))
                            {
                                Res().DepthLightnessAdjustments =
                                    GetCurveMapping(curve,
                                        0,
                                        MaxWorldY - MinWorldY);
                            }
                        }

                        // Effects are applied in order, so the last factor of each kind wins.
                        // Effect types other than these two are ignored.
                        for (var effectNr = 0; effectNr < style.Effects.Count;
                             effectNr++)
                        {
                            var effect = style.Effects[effectNr];
                            switch (effect)
                            {
                                case
                                    IStylesheetAdjustSaturationEffect adjSat:
                                    Res().AdjustSaturationFactor =
                                        adjSat.Factor;
                                    break;

                                case
                                    IStylesheetAdjustLightnessEffect adjLight:
                                    Res().AdjustLightnessFactor =
                                        adjLight.Factor;
                                    break;
                            }
                        }
                    }
                }
            }

            // When a biome is given, fields set only by styles without a biome filter are
            // discarded here.
            if (biome is not null && !match)
            {
                return null;
            }

            if (state is not null && !stateMatch)
            {
                return null;
            }

            // This is still null when the matching styles set no field.
            return result;
        }
        finally
        {
            blockTargetParser?.Dispose();
        }
    }

    /// <summary>
    /// Looks up the cache first and builds the table only on a miss. Under concurrent misses
    /// GetOrAdd may run the factory more than once, but only one table is stored and returned.
    /// </summary>
    public double[] GetCurveMapping(IStylesheetCurve curve,
        int minPos, int maxPos)
    {
        var stateKey = (curve, minPos, maxPos);
        if (!_curves.TryGetValue(stateKey, out var gradientMapping))
        {
            gradientMapping = _curves.GetOrAdd(stateKey, valueRef =>
            {
                var (curve, minPos, maxPos) = valueRef;
                return GenerateCurveMapping(curve, minPos, maxPos);
            });
        }

        return gradientMapping;
    }

    /// <summary>
    /// Returns one value per integer position from minPos to maxPos. Points are deduplicated by X,
    /// keeping the first of each X, then sorted.
    /// </summary>
    public static double[] GenerateCurveMapping(IStylesheetCurve curve,
        int minPos, int maxPos)
    {
        var gradient = new double[maxPos - minPos + 1];

        var distinctPositions = curve.Points.DistinctBy(g => g.X)
            .OrderBy(g => g.X)
            .ToList();
        var stepCount = distinctPositions.Count;
        var positions = new double[stepCount + 4];
        var values = new double[stepCount + 4];

        var i = 2;

        foreach (var step in distinctPositions)
        {
            positions[i] = step.X;
            values[i] = step.Fx;
            i++;
        }

        // avoid exceptions during interpolation.
        positions[0] = minPos - 128;
        positions[1] = minPos - 64;
        values[0] = values[2];
        values[1] = values[2];
        positions[stepCount + 2] = maxPos + 64;
        positions[stepCount + 3] = maxPos + 128;
        values[stepCount + 2] = values[stepCount + 1];
        values[stepCount + 3] = values[stepCount + 1];

        // interp
        var spline0 = CubicSpline.InterpolateAkima(positions, values);

        // Index 0 holds the value at minPos.
        for (var pos = minPos; pos <= maxPos; pos++)
        {
            var v = spline0.Interpolate(pos);
            gradient[pos - minPos] = v;
        }

        return gradient;
    }

    /// <summary>
    /// Uses the same cache-then-build pattern as GetCurveMapping, with gradient tables in place of
    /// curve tables.
    /// </summary>
    public Rgba32[] GetGradient(IStylesheetGradient gradient,
        int minPos, int maxPos)
    {
        var stateKey = (gradient, minPos, maxPos);
        if (!_gradients.TryGetValue(stateKey, out var gradientMapping))
        {
            gradientMapping = _gradients.GetOrAdd(stateKey, valueRef =>
            {
                var (gradient, minPos, maxPos) = valueRef;
                return GenerateGradient(gradient, minPos, maxPos);
            });
        }

        return gradientMapping;
    }

    /// <summary>
    /// Builds one color per integer position from minPos to maxPos. Steps are deduplicated by
    /// position and sorted, and each of R, G and B is interpolated with its own spline.
    /// </summary>
    public Rgba32[] GenerateGradient(IStylesheetGradient gradient,
        int minPos, int maxPos)
    {
        var gradientMapping = new Rgba32[maxPos - minPos + 1];

        var distinctPositions = gradient.Steps.DistinctBy(g => g.Position)
            .OrderBy(g => g.Position)
            .ToList();
        var stepCount = distinctPositions.Count;
        var positions = new double[stepCount + 4];
        var rs = new double[stepCount + 4];
        var gs = new double[stepCount + 4];
        var bs = new double[stepCount + 4];
        var i = 2;

        foreach (var step in distinctPositions)
        {
            // A step color that cannot be resolved becomes magenta (255, 0, 255).
            if (!LookupColor(step.ColorId, out var stepColor))
            {
                stepColor = new Rgba32(255, 0, 255);
            }

            positions[i] = step.Position;
            rs[i] = stepColor.R;
            gs[i] = stepColor.G;
            bs[i] = stepColor.B;
            i++;
        }

        // avoid exceptions during interpolation.
        positions[0] = Math.Min(minPos, positions[2]) - 128;
        positions[1] = Math.Min(minPos, positions[2]) - 64;
        rs[1] = rs[2];
        rs[0] = rs[2];
        gs[1] = gs[2];
        gs[0] = gs[2];
        bs[1] = bs[2];
        bs[0] = bs[2];
        positions[stepCount + 2] = Math.Max(maxPos, positions[stepCount + 1]) + 64;
        positions[stepCount + 3] = Math.Max(maxPos, positions[stepCount + 1]) + 128;
        rs[stepCount + 2] = rs[stepCount + 1];
        rs[stepCount + 3] = rs[stepCount + 1];
        gs[stepCount + 2] = gs[stepCount + 1];
        gs[stepCount + 3] = gs[stepCount + 1];
        bs[stepCount + 2] = bs[stepCount + 1];
        bs[stepCount + 3] = bs[stepCount + 1];

        // interp
        var spline0 = CubicSpline.InterpolateAkima(positions, rs);
        var spline1 = CubicSpline.InterpolateAkima(positions, gs);
        var spline2 = CubicSpline.InterpolateAkima(positions, bs);

        for (var pos = minPos; pos <= maxPos; pos++)
        {
            var r = spline0.Interpolate(pos);
            var g = spline1.Interpolate(pos);
            var b = spline2.Interpolate(pos);
            // Each channel is truncated by the byte cast, so 127.9 becomes 127. The result is
            // built from R, G and B only, so step alpha is not carried into the table.
            var c = new Rgba32((byte)r, (byte)g, (byte)b);
            gradientMapping[pos - minPos] = c;
        }

        return gradientMapping;
    }

    /// <summary>
    /// Text that parses directly as a color wins. Otherwise the first color definition with that
    /// id, across stylesheets in list order, is resolved recursively, so one color can refer to
    /// another id. With no stylesheets the lookup just returns false.
    /// </summary>
    public bool LookupColor(string colorId, out Rgba32 color)
    {
        if (ParseColor(colorId, out color))
        {
            return true;
        }

        var key = Stylesheets?.SelectMany(s => s.Colors)
            .FirstOrDefault(c => c.Id == colorId);
        if (key != null)
        {
            return LookupColor(key.Value, out color);
        }

        color = default;
        return false;
    }

    /// <summary>
    /// Returns the first curve with a matching id in stylesheet order, or false when none matches
    /// or Stylesheets is null.
    /// </summary>
    private bool LookupCurve(string curveId,
        out IStylesheetCurve curve)
    {
        var found = Stylesheets?.SelectMany(s => s.Curves)
            .FirstOrDefault(c => c.Id == curveId);
        if (found != null)
        {
            curve = found;
            return true;
        }

        curve = null;
        return false;
    }

    /// <summary>
    /// Returns the first gradient with a matching id in stylesheet order, or false when none
    /// matches or Stylesheets is null.
    /// </summary>
    private bool LookupGradient(string gradientId,
        out IStylesheetGradient gradient)
    {
        var found = Stylesheets?.SelectMany(s => s.Gradients)
            .FirstOrDefault(g => g.Id == gradientId);
        if (found != null)
        {
            gradient = found;
            return true;
        }

        gradient = null;
        return false;
    }

    /// <summary>
    /// Tries RGB, then HSL, then HSLA, and the first format that accepts the text wins. Only the
    /// HSLA path sets alpha explicitly, copying the parsed value onto the converted color.
    /// </summary>
    private static bool ParseColor(string text, out Rgba32 color)
    {
        if (ColorParser.TryParseRgb(text, out color))
        {
            return true;
        }

        if (ColorParser.TryParseHsl(text, out var hsl))
        {
            color = HslColorConverter.ToRgba32(hsl);
            return true;
        }

        if (ColorParser.TryParseHsla(text, out hsl, out var alpha))
        {
            color = HslColorConverter.ToRgba32(hsl);
            color.A = alpha;
            return true;
        }

        return false;
    }
}
