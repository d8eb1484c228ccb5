/*
 * An effect that adjusts saturation by a numeric factor.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetAdjustSaturationEffect : IStylesheetEffect
{
    double Factor { set; get; }
}
