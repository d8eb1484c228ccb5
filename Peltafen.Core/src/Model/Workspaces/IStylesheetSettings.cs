/*
 * Entity storing stylesheet settings as a string-to-string dictionary.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IStylesheetSettings
{
    IDictionary<string, string> Settings { get; set; }
}
