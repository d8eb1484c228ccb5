/*
 * Wraps one highlight item and, from its data-source and visualization names, builds the settings
 * screens shown for it. Names it does not recognise leave the matching screen null, so an
 * inhabited-time item has no data-source settings screen, and an unknown visualization has no
 * visualization screen.
 */
using Caliburn.Micro;
using DynamicModel.Idm;
using ReactiveUI;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Workspaces.Highlight;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

// One highlight of the list: its data source (what is found) and the visualization the engine draws it with,
// blocks as dots ("BlockOverlay"), chunk values as rectangles ("ChunkRect").
public class HighlightItemViewModel : ReactiveObject
{
    /// <summary>
    /// The list's add menu also reads this table, and a data source missing from it is titled with
    /// its raw name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DataSourceTitles = new Dictionary<string, string>
    {
        ["BlockFinder"] = "Block finder",
        ["BiomeFinder"] = "Biome finder",
        ["InhabitedTime"] = "Inhabited time",
    };

    public HighlightItemViewModel(IFactory factory, IHighlightItem item)
    {
        Item = item;
        // For example, "InhabitedTime" becomes "Inhabited time", and a null data source gives an
        // empty title.
        Title = DataSourceTitles.GetValueOrDefault(item.DataSource ?? "", item.DataSource ?? "");
        if (item.DataSource == "BlockFinder")
        {
            var blockFinder = new BlockFinderDataSourceSettingsViewModel(factory);
            blockFinder.Setup(item);
            DataSourceSettings = blockFinder;
        }
        else if (item.DataSource == "BiomeFinder")
        {
            var biomeFinder = new BiomeFinderDataSourceSettingsViewModel(factory);
            biomeFinder.Setup(item);
            DataSourceSettings = biomeFinder;
        }

        if (item.Visualization == "ChunkRect")
        {
            // The chunk-rect screen comes from a static lookup that returns a base type, hence the
            // cast; its default colour is filled in here from its default settings.
            var chunkRect = (ChunkRectVisualizationSettingsViewModel)ChunkRectVisualizationSettingsViewModel.GetViewModel(item);
            chunkRect.DefaultColor = chunkRect.DefaultSettings.Color.ToPixel<Rgba32>();
            VisualizationSettings = chunkRect;
        }
        else if (item.Visualization == "BlockOverlay")
        {
            var dot = new DotVisualizationSettingsViewModel(factory);
            dot.Setup(item);
            VisualizationSettings = dot;
        }
    }

    public IHighlightItem Item { get; }

    public string Title { get; }

    public Screen? DataSourceSettings { get; }

    public Screen? VisualizationSettings { get; }
}
