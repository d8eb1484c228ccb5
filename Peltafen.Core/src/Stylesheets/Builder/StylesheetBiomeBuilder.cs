/*
 * A fluent builder that writes the water, grass and foliage tint values into one biome tints
 * object. Each setter overwrites the previous value and returns the builder so calls can chain.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Core.Stylesheets.Builder;

public class StylesheetBiomeBuilder
{
    public StylesheetBiomeBuilder(IFactory factory,
        IStylesheetBiomeTints biomeTints)
    {
        BiomeTints = biomeTints;
        Factory = factory;
    }

    protected IStylesheetBiomeTints BiomeTints { get; }

    protected IFactory Factory { get; }

    public StylesheetBiomeBuilder Water(string value)
    {
        BiomeTints.WaterTint = value;
        return this;
    }

    public StylesheetBiomeBuilder Grass(string value)
    {
        BiomeTints.GrassTint = value;
        return this;
    }

    public StylesheetBiomeBuilder Foliage(string value)
    {
        BiomeTints.FoliageTint = value;
        return this;
    }
}
