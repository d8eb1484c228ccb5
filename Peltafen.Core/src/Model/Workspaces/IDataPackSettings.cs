/*
 * Holds data pack flags: whether it is enabled, and whether to load average texture colors.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IDataPackSettings
{
    bool LoadTextureAverageColors { get; set; }
    bool IsEnabled { get; set; }
}
