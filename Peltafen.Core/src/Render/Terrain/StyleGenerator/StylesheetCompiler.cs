/*
 * Compiles every style that has a selector, from all stylesheets in order, into a CompiledStyle.
 * The selector and the optional biome expression are parsed with the default namespace. Colour,
 * gradient and curve references are resolved through one shared compilation context, so a
 * reference used by several styles is computed once. The method is an iterator, so the work,
 * including parse failures, happens during enumeration, and each new enumeration builds a fresh
 * context.
 */
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public class StylesheetCompiler
{
    public IEnumerable<CompiledStyle> Compile(IReadOnlyList<IStylesheet> stylesheets, string defaultNamespace)
    {
        var context = new StylesheetCompilationContext(stylesheets);

        // Styles whose selector is null, empty or whitespace are dropped before any parsing.
        var styles = stylesheets.SelectMany(s => s.Styles)
            .Where(s => !string.IsNullOrWhiteSpace(s.Selector))
            .ToList();

        foreach (var style in styles)
        {
            var color = context.GetColor(style.Color);

            var result = new CompiledStyle
            {
                Selector = ExpressionParser.Parse(style.Selector.AsMemory(),
                    defaultNamespace),
                Biome = style.Biome == null ? null : ExpressionParser.Parse(style.Biome.AsMemory(), defaultNamespace),
                Effects = style.Effects,
                Color = color,
                ColorByElevation = context.GetGradient(style.ColorByElevation),
                LightnessByElevation = context.GetCurve(style.LightnessByElevation),
                ColorByDepth = context.GetGradient(style.ColorByDepth),
                LightnessByDepth = context.GetCurve(style.LightnessByDepth),
                IsUndergroundOnly = style.IsUndergroundOnly,
                IsOvergroundOnly = style.IsOvergroundOnly,
                UseBiomeFoliageTint = style.UseBiomeFoliageTint,
                UseBiomeGrassTint = style.UseBiomeGrassTint,
                UseBiomeWaterTint = style.UseBiomeWaterTint,
                TextureTint = style.TextureTint
            };

            yield return result;
        }
    }
}
