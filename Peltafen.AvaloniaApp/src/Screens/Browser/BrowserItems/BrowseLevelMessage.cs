/*
 * Defines a message class with no members, so it carries no data.
 */
namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

public class BrowseLevelMessage
{
}
