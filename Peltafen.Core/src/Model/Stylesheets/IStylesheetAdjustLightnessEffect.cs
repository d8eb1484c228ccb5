/*
 * An effect that adjusts lightness by a numeric factor.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetAdjustLightnessEffect : IStylesheetEffect
{
    double Factor { get; set; }
}
