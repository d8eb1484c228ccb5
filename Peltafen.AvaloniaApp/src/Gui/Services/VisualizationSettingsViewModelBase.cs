using DynamicModel.Idm;

namespace Peltafen.Gui.Services;

/// <summary>
/// Keeps the settings in the highlight item's VisualizationSettings string.
/// </summary>
public abstract class VisualizationSettingsViewModelBase<T>(IFactory factory) : SettingsViewModelBase<T>(factory)
    where T : class
{
    protected override string? SettingsJson
    {
        get => HighlightItem.VisualizationSettings;
        set => HighlightItem.VisualizationSettings = value;
    }
}
