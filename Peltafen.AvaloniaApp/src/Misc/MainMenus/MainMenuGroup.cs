/*
 * Groups menu items under an id, with an optional order that counts as zero when unset.
 */
using System.Collections.Generic;

namespace Peltafen.AvaloniaApp.Misc.MainMenus;

public class MainMenuGroup
{
    public IList<MainMenuItemBase> Items { get; set; }

    public string Id { get; set; }

    public int? Order { get; set; }

    public int ActualOrder => Order ?? 0;
}
