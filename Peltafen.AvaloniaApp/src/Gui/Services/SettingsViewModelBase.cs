using System.ComponentModel;
using Caliburn.Micro;
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using ReactiveUI.SourceGenerators;
using Peltafen.Core.Model.Workspaces.Highlight;

namespace Peltafen.Gui.Services;

// The settings of one highlight item, edited as the model T and kept as JSON in one string of the item (SettingsJson).
public abstract partial class SettingsViewModelBase<T>(IFactory factory) : Screen
    where T : class
{
    public IFactory Factory { get; } = factory;

    public IHighlightItem HighlightItem { get; private set; } = null!;

    [Reactive]
    public partial T? Settings { get; private set; }

    protected abstract string? SettingsJson { get; set; }

    /// <summary>
    /// HighlightItem is set first because derived SettingsJson accessors read it.
    /// </summary>
    public void Setup(IHighlightItem highlightItem)
    {
        HighlightItem = highlightItem;
        // Empty or whitespace JSON gives a fresh model from the factory instead of deserializing.
        var settings = string.IsNullOrWhiteSpace(SettingsJson) ? Factory.Create<T>() : Factory.DeserializeFromJson<T>(SettingsJson);
        // Every property change re-serializes the whole model into the item. A model that raises
        // no change events is never written back.
        if (settings is INotifyPropertyChanged notifying)
            notifying.PropertyChanged += (_, _) => SettingsJson = Factory.SerializeToJson(settings);
        Settings = settings;
    }
}
