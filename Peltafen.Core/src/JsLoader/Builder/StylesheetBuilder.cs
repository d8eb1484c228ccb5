/*
 * A fluent builder that scripts call to fill a stylesheet object with colors, curves, biome tints,
 * gradients, tags and styles. Each entry method makes a model object through Factory.Create, adds
 * it to the matching stylesheet collection, and returns either this builder or a child builder so
 * that calls can be chained. Tags made by Select or BlockTag raise TagCreated before they join
 * Stylesheet.Tags, and they are also recorded in NewTags, so a caller can see which tags this
 * builder produced. Options supplies the world type, dimension id, altitudes and setting values,
 * which are exposed through the Is* properties, Altitude, Settings and S.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Stylesheets.Builder;

namespace Peltafen.Project.JsLoader.Builder;

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.PublicProperties)]
public class StylesheetBuilder : IDisposable
{
    /// <summary>
    /// Settings and Altitude are the same instances held by options, not copies, so writes through
    /// them are seen by anyone else holding those options. S wraps that same dictionary.
    /// </summary>
    public StylesheetBuilder(IFactory factory, IStylesheet stylesheet, StylesheetBuilderOptions options)
    {
        Stylesheet = stylesheet;
        Options = options;
        Factory = factory;
        NewTags = [];

        Settings = Options.SettingsValues;
        Altitude = Options.Altitudes;
        S = new ReadOnlySettings(Settings);   // default getter is to make it more useable within scripts
    }

    public StylesheetBuilderAltitudes Altitude { get; }

    public IDictionary<string, object?> Settings { get; }
    public ReadOnlySettings S { get; }

    protected IFactory Factory { get; }

    public StylesheetBuilderOptions Options { get; }

    public IStylesheet Stylesheet { get; }

    public IList<IStylesheetTag> NewTags { get; }

    /// <summary>
    /// Invariant culture keeps the text independent of the current culture. For example, (120, 50,
    /// 40) becomes "120,50,40" before it is passed to the string overload.
    /// </summary>
    public StylesheetBuilder Color(string id, int hue, int saturation, int lightness) => Color(id, string.Create(CultureInfo.InvariantCulture, $"{hue},{saturation},{lightness}"));
    /// <summary>
    /// Works as an upsert. If an entry with this id already exists, only its value is overwritten
    /// and nothing is added. The ids are compared with ==, which is ordinal and case-sensitive, and
    /// only the first match is updated.
    /// </summary>
    public StylesheetBuilder Color(string id, string value)
    {
        var color = Stylesheet.Colors.FirstOrDefault(c => c.Id == id);
        
        if (color != null)
        {
            color.Value = value;
            return this;
        }

        color = Factory.Create<IStylesheetColor>();
        color.Id = id;
        color.Value = value;
        Stylesheet.Colors.Add(color);
        return this;
    }
    /// <summary>
    /// The same as the three-channel overload with a fourth part appended. For example, (120, 50,
    /// 40, 80) becomes "120,50,40,80".
    /// </summary>
    public StylesheetBuilder Color(string id, int hue, int saturation, int lightness, int alpha) => Color(id, string.Create(CultureInfo.InvariantCulture, $"{hue},{saturation},{lightness},{alpha}"));

    /// <summary>
    /// Unlike Color, this method does not look for an existing id, so calling it twice with the
    /// same id adds two curves. Biome and Gradient behave the same way.
    /// </summary>
    public StylesheetCurveBuilder Curve(string id)
    {
        var curve = Factory.Create<IStylesheetCurve>();
        curve.Id = id;
        Stylesheet.Curves.Add(curve);
        return new StylesheetCurveBuilder(Factory, curve);
    }

    public StylesheetBiomeBuilder Biome(string id)
    {
        var biome = Factory.Create<IStylesheetBiomeTints>();
        biome.BiomeName = id;
        Stylesheet.BiomeTints.Add(biome);
        return new StylesheetBiomeBuilder(Factory, biome);
    }

    public StylesheetGradientBuilder Gradient(string id)
    {
        var gradient = Factory.Create<IStylesheetGradient>();
        gradient.Id = id;
        Stylesheet.Gradients.Add(gradient);
        return new StylesheetGradientBuilder(Factory, gradient);
    }

    public event EventHandler<IStylesheetTag>? TagCreated;

    /// <summary>
    /// Callers raise this before the tag is added to the stylesheet. Handlers therefore see a tag
    /// that has only its Selector or its Tags set.
    /// </summary>
    public void OnTagCreated(IStylesheetTag stylesheetTag)
    {
        TagCreated?.Invoke(this, stylesheetTag);
    }

    public StylesheetTagBuilder Select(string target)
    {
        var blockEntry = Factory.Create<IStylesheetTag>();
        blockEntry.Selector = target;

        OnTagCreated(blockEntry);

        Stylesheet.Tags.Add(blockEntry);
        NewTags.Add(blockEntry);

        return new StylesheetTagBuilder(Factory, this, blockEntry);
    }
    /// <summary>
    /// The targets are joined with commas and no spaces, so ["a", "b"] becomes the selector "a,b".
    /// </summary>
    public StylesheetTagBuilder Select(string[] target) => Select(string.Join(',', target));

    /// <summary>
    /// Styles do not raise TagCreated and are not recorded in NewTags. Only tag entries are tracked
    /// that way.
    /// </summary>
    public StyleBuilder Style(string target, string? biome = null)
    {
        var style = Factory.Create<IStyle>();
        style.Selector = target;
        style.Biome = biome;

        Stylesheet.Styles.Add(style);

        return new StyleBuilder(Factory, style);
    }

    /// <summary>
    /// Starts the tag list as an empty string. The first Tag call on the returned builder then
    /// replaces it as it is.
    /// </summary>
    public StylesheetTagBuilder BlockTag() => BlockTag(string.Empty);
    public StylesheetTagBuilder BlockTag(string name)
    {
        var blockEntry = Factory.Create<IStylesheetTag>();
        blockEntry.Tags = name;

        OnTagCreated(blockEntry);

        Stylesheet.Tags.Add(blockEntry);
        NewTags.Add(blockEntry);

        return new StylesheetTagBuilder(Factory, this, blockEntry);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Dimension checks are exact ordinal string comparisons against Options.DimensionId, so a
    /// different casing or prefix matches none of them.
    /// </summary>
    public bool IsNether => Options.DimensionId == "minecraft:the_nether";

    public bool IsBedrock => Options.WorldType == Level.DataSources.WorldType.Bedrock;
    public bool IsJava => Options.WorldType == Level.DataSources.WorldType.Java;

    public bool IsOverworld => Options.DimensionId == "minecraft:overworld";

    public bool IsEnd => Options.DimensionId == "minecraft:the_end";

    /// <summary>
    /// A thin indexer over the settings dictionary. It returns null for a missing key instead of
    /// throwing, so a missing key cannot be told apart from one stored as null.
    /// </summary>
    public class ReadOnlySettings
    {
        IDictionary<string, object?> _settings;

        public ReadOnlySettings(IDictionary<string, object?> settings)
        {
            _settings = settings;
        }

        public object? this[string i]
        {
            get => _settings.TryGetValue(i, out var value) ? value : null;
        }
    }
}

/// <summary>
/// A mutable holder. StylesheetBuilder exposes the instance taken from options directly, so changes
/// made in a script also change the options object.
/// </summary>
public class StylesheetBuilderAltitudes
{
    public int Min { get; set; } = 0;
    public int Sea { get; set; } = 62;
    public int Max { get; set; } = 255;
    public int Mountain { get; set; } = 104;
}

public class StylesheetBuilderOptions
{
    public Level.DataSources.WorldType WorldType { get; set; }
    public string DimensionId { get; set; } = "minecraft:overworld";
    /// <summary>
    /// Each options instance gets its own empty dictionary unless a caller replaces it.
    /// </summary>
    public IDictionary<string, object?> SettingsValues { get; set; } = new Dictionary<string, object?>();
    public StylesheetBuilderAltitudes Altitudes { get; set; } = new StylesheetBuilderAltitudes();

}

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
public class StylesheetCurveBuilder
{
    public StylesheetCurveBuilder(IFactory factory, IStylesheetCurve curve)
    {
        Curve = curve;
        Factory = factory;
    }

    protected IStylesheetCurve Curve { get; }
    protected IFactory Factory { get; }

    public StylesheetCurveBuilder Point(int x, double fx)
    {
        var point = Factory.Create<IStylesheetCurvePoint>();
        point.X = x;
        point.Fx = fx;
        Curve.Points.Add(point);

        return this;
    }
}

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
public class StylesheetGradientBuilder
{
    public StylesheetGradientBuilder(IFactory factory, IStylesheetGradient gradient)
    {
        Gradient = gradient;
        Factory = factory;
    }

    protected IFactory Factory { get; }
    protected IStylesheetGradient Gradient { get; }

    public StylesheetGradientBuilder Step(double position, string colorId, double? opacity = null)
    {
        var step = Factory.Create<IStylesheetGradientStep>();
        step.Position = position;
        step.Color = colorId;
        step.Opacity = opacity;
        Gradient.Steps.Add(step);

        return this;
    }
}
