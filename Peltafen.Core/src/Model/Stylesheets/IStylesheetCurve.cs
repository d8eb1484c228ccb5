/*
 * An identified curve made of points, with a type that selects how its value is used.
 */
using System.Collections.Generic;
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetCurve : IStylesheetEntity
{
    ICollection<IStylesheetCurvePoint> Points { set; get; }
    StylesheetCurveType Type { set; get; }
}
