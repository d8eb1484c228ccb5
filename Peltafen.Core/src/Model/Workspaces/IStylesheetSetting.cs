/*
 * Entity pairing a stylesheet setting identifier with its string value.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IStylesheetSetting
{
    string Id { get; set; }
    string Value { get; set; }
}
