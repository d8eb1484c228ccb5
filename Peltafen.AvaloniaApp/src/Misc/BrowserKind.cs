/*
 * Enumerates browser families, with Unknown as the first and default value.
 */
namespace Peltafen.AvaloniaApp.Misc;

public enum BrowserKind
{
    Unknown,
    InternetExplorer,
    Edge,
    Chrome,
    Firefox,
    Safari,
    Opera
}
