/*
 * Groups a stylesheet's display name, styles and biome tints with optional colors, curves,
 * gradients and tags.
 */
using System.Collections.Generic;
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheet
{
    IList<IStylesheetColor>? Colors { set; get; }
    IList<IStylesheetCurve>? Curves { set; get; }
    string DisplayName { set; get; }
    IList<IStylesheetGradient>? Gradients { set; get; }
    IList<IStylesheetTag>? Tags { set; get; }
    IList<IStyle> Styles { set; get; }

    IList<IStylesheetBiomeTints> BiomeTints { set; get; }
}
