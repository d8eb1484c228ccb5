/*
 * The base for stylesheet entities, each of which carries a string Id.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetEntity
{
    string Id { set; get; }
}
