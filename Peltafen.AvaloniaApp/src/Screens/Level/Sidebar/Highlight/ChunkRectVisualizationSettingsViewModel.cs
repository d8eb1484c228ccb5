/*
 * View model for the chunk-rectangle highlight visualization settings, holding a per-instance
 * default settings object and a change-notifying default color. The static helper resolves
 * instances from the container and prepares them for a given highlight item.
 */
using DynamicModel.Idm;

using ReactiveUI.SourceGenerators;

using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Model.Workspaces.Highlight.Visualizations;
using Peltafen.Core.Render.Terrain.Highlight.Visualizations;
using Peltafen.Gui.Services;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public partial class ChunkRectVisualizationSettingsViewModel
    : VisualizationSettingsViewModelBase<IChunkRectHighlightVisualizationSettings>
{
    /// <summary>
    /// Built once per view model instance by GetDefault when the object is constructed.
    /// </summary>
    public ChunkRectVisualizationSettings DefaultSettings { get; } =
        ChunkRectVisualizationSettings.GetDefault();

    [Reactive]
    public partial SixLabors.ImageSharp.PixelFormats.Rgba32 DefaultColor { set; get; }

    public ChunkRectVisualizationSettingsViewModel(IFactory factory)
        : base(factory)
    {
    }

    public static Caliburn.Micro.Screen GetViewModel(IHighlightItem highlightItem)
    {
        // Resolved from the Caliburn.Micro container rather than constructed directly, so the
        // container supplies the IFactory argument. Setup receives the item before the screen is
        // returned.
        var vm = Caliburn.Micro.IoC.Get<ChunkRectVisualizationSettingsViewModel>();
        vm.Setup(highlightItem);
        return vm;
    }
}
