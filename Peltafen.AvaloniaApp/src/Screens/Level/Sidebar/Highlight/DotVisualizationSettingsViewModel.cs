/*
 * Settings screen for a highlight drawn as dots. It exposes the default dot settings and their
 * four colours as RGBA pixels that the colour fields can show.
 */
using DynamicModel.Idm;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Workspaces.Highlight.Visualizations;
using Peltafen.Core.Render.Terrain.Highlight.Visualizations;
using Peltafen.Gui.Services;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public class DotVisualizationSettingsViewModel(IFactory factory)
    : VisualizationSettingsViewModelBase<IDotHighlightVisualizationSettings>(factory)
{
    /// <summary>
    /// Fetched once for each view model; the colour properties below convert it again on every
    /// read.
    /// </summary>
    public DotVisualizationSettings DefaultSettings { get; } = DotVisualizationSettings.GetDefault();

    // the default colours in the form the colour fields show
    public Rgba32 DefaultColor => DefaultSettings.Color.ToPixel<Rgba32>();
    public Rgba32 DefaultFillColor => DefaultSettings.FillColor.ToPixel<Rgba32>();
    public Rgba32 DefaultBorderColor => DefaultSettings.BorderColor.ToPixel<Rgba32>();
    public Rgba32 DefaultOutlineColor => DefaultSettings.OutlineColor.ToPixel<Rgba32>();
}
