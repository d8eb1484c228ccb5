/*
 * A stylesheet setting with a boolean default, whose text form is lowercase, so true becomes
 * "true".
 */
using Peltafen.Project.JsLoader.Builder;

namespace Peltafen.Core.Stylesheets.Builder;

public class BooleanStylesheetSetting : StylesheetSetting
{
    public BooleanStylesheetSetting(string id) : base(id)
    {
    }

    public bool DefaultValue { get; set; }

    public override string DefaultValueText =>
        DefaultValue.ToString().ToLowerInvariant();
}
