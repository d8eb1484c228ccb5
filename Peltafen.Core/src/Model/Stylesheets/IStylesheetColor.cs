/*
 * A stylesheet entity whose value is a color string.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetColor : IStylesheetEntity
{
    string Value { set; get; }
}
