/*
 * One highlight entry: an enable flag, a data source and a visualization chosen by string, and the
 * settings of each, also held as strings.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces.Highlight;

[IdmEntity]
public interface IHighlightItem
{
    bool IsEnabled { get; set; }
    string DataSource { get; set; }
    string Visualization { get; set; }
    string DataSourceSettings { get; set; }
    string VisualizationSettings { get; set; }
}
