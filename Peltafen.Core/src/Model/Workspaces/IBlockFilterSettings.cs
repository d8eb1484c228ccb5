/*
 * Holds block filter settings: named predefined filter toggles, an enabled flag and quick filter
 * text.
 */
using System.Collections.Generic;
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IBlockFilterSettings
{
    IDictionary<string, bool> PredefinedFilters { get; set; }
    bool IsEnabled { get; set; }
    string QuickFilterText { get; set; }
}
