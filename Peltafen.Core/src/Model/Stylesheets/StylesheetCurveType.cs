namespace Peltafen.Core.Model.Stylesheets;

/// <summary>
/// ValueByElevation is the zero value and so the default.
/// </summary>
public enum StylesheetCurveType
{
    // these do nothing but set the value to the curve value
    ValueByElevation,
    ValueByDepth,

    // these adjust the value by the curve value
    AdjustmentByElevation,
    AdjustmentByDepth
}
