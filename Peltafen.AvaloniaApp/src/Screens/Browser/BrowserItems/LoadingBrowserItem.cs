using Material.Icons;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// Stands among a collection's children until they are listed.
public class LoadingBrowserItem : BrowserItem
{
    public LoadingBrowserItem()
    {
        // The Id is fixed, so a collection holds at most one placeholder.
        Id = "<loading>";
        DisplayName = "Loading...";
        MaterialIconKind = MaterialIconKind.TimerSand;
    }
}
