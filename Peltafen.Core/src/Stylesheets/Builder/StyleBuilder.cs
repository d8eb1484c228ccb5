/*
 * A fluent builder that writes rendering options into one style object, and each method returns
 * the builder so calls can chain. Property setters overwrite whatever the style already held.
 * Effects are created through the factory and appended, so repeated calls accumulate. The order of
 * calls matters: Color stores the elevation reset marker that the terrain style generator acts on,
 * so a ColorByElevation call made after Color replaces that marker.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Core.Stylesheets.Builder;

public class StyleBuilder
{
    public StyleBuilder(IFactory factory, IStyle style)
    {
        Style = style;
        Factory = factory;
    }

    protected IFactory Factory { get; }

    protected IStyle Style { get; }

    public StyleBuilder Color(string color)
    {
        Style.Color = color;
        // "!" makes the generator set elevation colors to null, so a style with a plain color
        // drops any elevation gradient set by an earlier matching style.
        Style.ColorByElevation = "!";
        return this;
    }

    public StyleBuilder Biome(string biome)
    {
        Style.Biome = biome;
        return this;
    }

    /// <summary>
    /// Formats the components as comma-separated text, for example 120, 50, 40 gives "120,50,40",
    /// and passes it to Color(string), so the elevation reset marker is set here too.
    /// </summary>
    public StyleBuilder Color(int hue,
        int saturation, int lightness)
    {
        return Color($"{hue},{saturation},{lightness}");
    }

    public StyleBuilder Color(int hue,
        int saturation, int lightness, int alpha)
    {
        return Color($"{hue},{saturation},{lightness},{alpha}");
    }

    public StyleBuilder ColorByDepth(string gradient)
    {
        Style.ColorByDepth = gradient;
        return this;
    }

    public StyleBuilder ColorByElevation(string gradient)
    {
        Style.ColorByElevation = gradient;
        return this;
    }

    /// <summary>
    /// Every call adds another effect. The generator walks effects in order, so a later saturation
    /// factor replaces an earlier one.
    /// </summary>
    public StyleBuilder AdjustSaturation(double factor)
    {
        var effect = Factory.Create<IStylesheetAdjustSaturationEffect>();
        effect.Factor = factor;
        Style.Effects.Add(effect);
        return this;
    }

    public StyleBuilder AdjustLightness(double factor)
    {
        var effect = Factory.Create<IStylesheetAdjustLightnessEffect>();
        effect.Factor = factor;
        Style.Effects.Add(effect);
        return this;
    }

    /// <summary>
    /// The initializer runs on the new effect before it is added to the style's effect list.
    /// </summary>
    public StyleBuilder Effect<T>(Action<T> initializer)
        where T : IStylesheetEffect
    {
        var effect = Factory.Create<T>();
        initializer.Invoke(effect);
        Style.Effects.Add(effect);
        return this;
    }

    public StyleBuilder LightnessByDepth(string curve)
    {
        Style.LightnessByDepth = curve;
        return this;
    }

    public StyleBuilder LightnessByElevation(string curve)
    {
        Style.LightnessByElevation = curve;
        return this;
    }

    /// <summary>
    /// Only this flag is set. If UndergroundOnly is also called, the generator skips the style both
    /// underground and overground.
    /// </summary>
    public StyleBuilder OvergroundOnly()
    {
        Style.IsOvergroundOnly = true;
        return this;
    }

    public StyleBuilder UndergroundOnly()
    {
        Style.IsUndergroundOnly = true;
        return this;
    }

    public StyleBuilder UseBiomeFoliageColor(bool value = true)
    {
        Style.UseBiomeFoliageTint = value;
        return this;
    }

    public StyleBuilder UseBiomeGrassColor(bool value = true)
    {
        Style.UseBiomeGrassTint = value;
        return this;
    }

    public StyleBuilder UseBiomeWaterColor(bool value = true)
    {
        Style.UseBiomeWaterTint = value;
        return this;
    }
}
