/*
 * Entity holding a biome search expression with optional MinY and MaxY height bounds.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces.Highlight.DataSources;

[IdmEntity]
public interface IBiomeFinderHighlightDataSourceSettings
{
    string Expression { get; set; }
    int? MinY { get; set; }
    int? MaxY { get; set; }
}
