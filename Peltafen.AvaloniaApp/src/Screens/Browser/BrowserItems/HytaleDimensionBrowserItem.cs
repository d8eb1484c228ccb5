/*
 * Represents one dimension of a level in the browser. It keeps the level path and the dimension
 * id, and takes its display name from the dimension id. Opening it publishes an OpenLevelMessage
 * that names both, over the ReactiveUI message bus.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Material.Icons;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Peltafen.Level;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

public partial class HytaleDimensionBrowserItem : BrowserItem
{
    public HytaleDimensionBrowserItem(string fullPathName, string dimensionId)
    {
        DimensionId = dimensionId;
        DisplayName = Dimensions.GetDisplayName(DimensionId);
        FullPathName = fullPathName;
        MaterialIconKind = MaterialIconKind.EarthBox;
        // The path and dimension id are joined with a colon, e.g. "worlds/a" and "main" give
        // "worlds/a:main", so the same dimension id under two levels stays distinct.
        Id = fullPathName + ":" + dimensionId;
        // Sorts by the raw dimension id rather than by the display name.
        SortKey = DimensionId;
        OpenCommand = ReactiveCommand.Create(Open);
    }

    public string FullPathName { get; }

    public string DimensionId { get; }

    [Reactive]
    public partial System.Windows.Input.ICommand OpenCommand { get; private set; }

    public void Open()
    {
        MessageBus.Current.SendMessage(new OpenLevelMessage { DimensionId = DimensionId, Path = FullPathName });
    }
}
