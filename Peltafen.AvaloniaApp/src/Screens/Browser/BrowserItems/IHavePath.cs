/*
 * Marks types that expose a string Path through a read-only property.
 */
namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

public interface IHavePath
{
    string Path { get; }
}
