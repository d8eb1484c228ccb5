/*
 * Declares script-defined settings and a builder that registers them. Bool adds a boolean setting
 * tagged with the builder's category, and it seeds CurrentValues with the default only when the id
 * has no value yet, so values that are already stored win. Category runs a callback on a builder
 * that shares the same collection and dictionary.
 */
using System.Diagnostics.CodeAnalysis;
using Peltafen.Core.Stylesheets.Builder;

namespace Peltafen.Project.JsLoader.Builder;

public abstract class StylesheetSetting(string id)
{
    public abstract string DefaultValueText { get; }

    public string Id { get; set; } = id;
    public string? DisplayName { get; set; } = null;
    public string? Category { get; set; } = null;
}

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
public class StylesheetSettingsBuilder(ICollection<StylesheetSetting> settings, IDictionary<string, object?> currentValues, string categoryName)
{
    protected ICollection<StylesheetSetting> Settings => settings;
    protected string CategoryName => categoryName;
    protected IDictionary<string, object?> CurrentValues => currentValues;

    public void Bool(string id, string displayName, bool defaultValue)
    {
        var setting = new BooleanStylesheetSetting(id) { DisplayName = displayName, DefaultValue = defaultValue, Category = CategoryName};

        Settings.Add(setting);

        if(!CurrentValues.ContainsKey(id))
        {
            CurrentValues[id] = defaultValue;
        }
    }

    public void Category(string categoryName, Action<StylesheetSettingsBuilder> buildAction)
    {
        // Categories do not nest. The inner builder uses only the new name, not a path combined
        // with this builder's name.
        buildAction.Invoke(new StylesheetSettingsBuilder(Settings, CurrentValues, categoryName));
    }
}
