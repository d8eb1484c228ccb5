/*
 * Holds the top-level list of submenus that make up a main menu.
 */
using System.Collections.Generic;

namespace Peltafen.AvaloniaApp.Misc.MainMenus;

public class MainMenu
{
    public IList<MainMenuSub> Items { get; set; }
}
