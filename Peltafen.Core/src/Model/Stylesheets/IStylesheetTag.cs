/*
 * Pairs a tags string with a selector string.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetTag
{
    string Tags { set; get; }
    string Selector { set; get; }
}
