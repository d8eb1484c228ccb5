using Material.Icons;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// An entry of the browser's tree; Id is unique among its siblings, SortGroup then SortKey order them.
public abstract partial class BrowserItem : ReactiveObject
{
    /// <summary>
    /// This is the key in the parent's ItemsCache. A sibling with the same Id replaces the existing
    /// one.
    /// </summary>
    public string Id { get; protected set; } = "";

    public int SortGroup { get; protected set; }

    public string SortKey { get; protected set; } = "";

    [Reactive]
    public partial string DisplayName { get; set; }

    [Reactive]
    public partial MaterialIconKind MaterialIconKind { get; set; }
}
