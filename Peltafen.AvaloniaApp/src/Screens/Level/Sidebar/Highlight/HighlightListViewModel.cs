/*
 * Lists the current map's highlight items as view models and keeps the list in step with the map's
 * highlight settings through the add and remove commands. WorkspaceMap has to be set before
 * activation, because the items are loaded in OnInitializedAsync through Settings.
 */
using System.Windows.Input;
using Avalonia.Collections;
using Caliburn.Micro;
using DynamicModel.Idm;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

// The highlights sidebar: the items of the map's IHighlightSettings, which the map's HighlightService draws.
public partial class HighlightListViewModel : Screen
{
    private readonly IFactory _factory;

    public HighlightListViewModel(IFactory factory)
    {
        _factory = factory;
        DisplayName = "Highlights";
        Title = "Material.MapMarkerRadiusOutline";
        AddCommand = ReactiveCommand.Create<string>(Add);
        RemoveCommand = ReactiveCommand.Create<HighlightItemViewModel>(Remove);
    }

    [Reactive] public partial string Title { get; set; }
    [Reactive] public partial WorkspaceMap? WorkspaceMap { get; set; }

    public AvaloniaList<HighlightItemViewModel> Items { get; } = [];

    public IEnumerable<KeyValuePair<string, string>> DataSources => HighlightItemViewModel.DataSourceTitles;

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }

    /// <summary>
    /// Throws when WorkspaceMap or its settings are null; every member that uses it assumes both
    /// are set.
    /// </summary>
    private IHighlightSettings Settings => WorkspaceMap!.Settings!.HighlightSettings;

    protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        await base.OnInitializedAsync(cancellationToken);
        // Makes one row for each item already in the settings; later changes go through Add and
        // Remove, which update both lists.
        Items.AddRange(Settings.Items.Select(i => new HighlightItemViewModel(_factory, i)));
    }

    private void Add(string dataSource)
    {
        var item = _factory.Create<IHighlightItem>();
        item.DataSource = dataSource;
        // Inhabited time is drawn as chunk rectangles, and both finders are drawn as block dots.
        item.Visualization = dataSource == "InhabitedTime" ? "ChunkRect" : "BlockOverlay";
        item.IsEnabled = true;
        Items.Add(new HighlightItemViewModel(_factory, item));
        Settings.Items.Add(item);
        // Adding any item also switches the highlight settings on as a whole.
        Settings.IsEnabled = true;
    }

    private void Remove(HighlightItemViewModel item)
    {
        Items.Remove(item);
        // Removing the last item leaves the enabled flag of the settings as it was.
        Settings.Items.Remove(item.Item);
    }
}
