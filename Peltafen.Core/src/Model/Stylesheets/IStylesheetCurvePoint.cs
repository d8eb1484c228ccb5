/*
 * One curve point: an integer X and its double Fx value.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetCurvePoint
{
    double Fx { set; get; }
    int X { set; get; }
}
