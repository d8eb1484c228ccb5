/*
 * Settings screen for a block-finder highlight source; all of its behaviour comes from the shared
 * data-source settings base.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public class BlockFinderDataSourceSettingsViewModel(IFactory factory)
    : DataSourceSettingsViewModelBase<IBlockFinderHighlightDataSourceSettings>(factory);
