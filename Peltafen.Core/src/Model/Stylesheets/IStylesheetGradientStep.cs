/*
 * One gradient step: a position, a color string and an optional opacity.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetGradientStep
{
    double Position { set; get; }

    string Color { set; get; }
    double? Opacity { set; get; }
}
