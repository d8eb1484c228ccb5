/*
 * Marks types that expose a MainMenuHost through a read-only property.
 */
namespace Peltafen.AvaloniaApp.Misc.MainMenus;

public interface IHaveMainMenuHost
{
    MainMenuHost MainMenuHost { get; }
}
