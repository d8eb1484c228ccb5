/*
 * Base class for highlight data-source settings view models that routes the inherited SettingsJson
 * property to the highlight item's DataSourceSettings string.
 */
using DynamicModel.Idm;

using ReactiveUI.SourceGenerators;

using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
using Peltafen.Gui.Services;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public abstract class DataSourceSettingsViewModelBase<T>(IFactory factory) : SettingsViewModelBase<T>(factory)
    where T : class
{
    /// <summary>
    /// Reads and writes go straight to HighlightItem with no local copy, and a null value passes
    /// through unchanged.
    /// </summary>
    protected override string? SettingsJson
    {
        get => HighlightItem.DataSourceSettings;
        set => HighlightItem.DataSourceSettings = value;
    }
}
