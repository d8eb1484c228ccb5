/*
 * Exposes a settable flag for whether the browser is shown.
 */
namespace Peltafen.AvaloniaApp.Screens.Main;

public interface IBrowserConductor
{
    bool IsBrowserVisible { get; set; }
}
