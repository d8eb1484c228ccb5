/*
 * Builds one Avalonia NativeMenu from menu descriptions that screens register and unregister. Each
 * AddMainMenu or RemoveMainMenu call rebuilds the whole native tree. Rebuild takes the first
 * registered description and sorts its top-level subs. BuildSub then recursively turns groups into
 * sections divided by separators, leaf items into command-bound entries and nested subs into
 * submenus. GetMainMenuHost finds a screen's host by walking up its parent chain, and MergeSub
 * folds one sub tree into another by group id and sub header.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Caliburn.Micro;
using Splat;

namespace Peltafen.AvaloniaApp.Misc.MainMenus;

public class MainMenuHost
{
    /// <summary>
    /// Registered descriptions in the order they were added; the first one still present is the one
    /// shown.
    /// </summary>
    private readonly Collection<MainMenu> _mainMenus = new();
    public NativeMenu Menu { get; } = new NativeMenu();

    /// <summary>
    /// Returns the host of the nearest screen, starting with this one, that implements
    /// IHaveMainMenuHost, or null when the chain of Screen parents ends without one.
    /// </summary>
    public static MainMenuHost GetMainMenuHost(Screen screen)
    {
        if (screen is IHaveMainMenuHost haveMainMenuHost)
            return haveMainMenuHost.MainMenuHost;

        if (screen.Parent is Screen parent)
            return GetMainMenuHost(parent);

        return null;
    }

    /// <summary>
    /// With nothing registered this yields null, and Rebuild leaves the menu empty.
    /// </summary>
    private static MainMenu GetMergedMainMenu(System.Collections.Generic.IEnumerable<MainMenu> mainMenus)
    {
        return mainMenus.FirstOrDefault();
    }

    /// <summary>
    /// Merges sub's groups into mergedSub in place. Groups are matched by Id and nested subs by
    /// Header, recursing into each matched or new sub, while leaf items are appended without
    /// deduplication. An existing Order is kept, and a missing one is taken from the incoming side.
    /// </summary>
    private static void MergeSub(MainMenuSub mergedSub, MainMenuSub sub)
    {
        if (sub.Groups == null)
            return;

        foreach (var group in sub.Groups)
        {
            if (group.Items == null)
                continue;

            mergedSub.Groups ??= new System.Collections.Generic.List<MainMenuGroup>();

            // SingleOrDefault throws if two merged groups already share this Id.
            var mergedGroup = mergedSub.Groups.SingleOrDefault(g => g.Id == group.Id);
            if (mergedGroup == null)
            {
                mergedGroup = new()
                {
                    Id = group.Id,
                    Order = group.Order
                };
                mergedSub.Groups.Add(mergedGroup);
            }
            else
            {
                mergedGroup.Order ??= group.Order;
            }

            foreach (var item in group.Items)
            {
                mergedGroup.Items ??= new System.Collections.Generic.List<MainMenuItemBase>();

                if (item is MainMenuSub sub1)
                {
                    var mergedItem = mergedGroup.Items
                        .OfType<MainMenuSub>().SingleOrDefault(m => m.Header == sub1.Header);
                    if (mergedItem == null)
                    {
                        mergedItem = new()
                        {
                            Header = sub1.Header,
                            Order = sub1.Order
                        };
                        mergedGroup.Items.Add(mergedItem);
                    }
                    else
                    {
                        mergedItem.Order ??= sub1.Order;
                    }

                    MergeSub(mergedItem, sub1);
                }
                else if (item is MainMenuItem item1)
                {
                    mergedGroup.Items.Add(item1);
                }
                else
                {
                    // Only subs and leaf items can be merged; any other item type is rejected.
                    throw new InvalidOperationException();
                }
            }
        }
    }

    public void AddMainMenu(MainMenu mainMenu)
    {
        _mainMenus.Add(mainMenu);
        Rebuild();
    }

    public void RemoveMainMenu(MainMenu mainMenu)
    {
        _mainMenus.Remove(mainMenu);
        Rebuild();
    }

    /// <summary>
    /// A sub with no groups yields null, so its parent entry gets no submenu.
    /// </summary>
    private NativeMenu BuildSub(MainMenuSub sub)
    {
        if (sub.Groups.Count == 0)
            return null;

        var menu = new NativeMenu();

        bool firstGroup = true;
        // Groups sort by ActualOrder, and ties keep their list position. For example, Orders null,
        // 5 and -1 give 0, 5 and -1, so the third group comes first, then the first, then the
        // second.
        foreach (var group in sub.Groups.OrderBy(x => x.ActualOrder).ThenBy(x => sub.Groups.IndexOf(x)))
        {
            // Separators go only between groups, so three groups yield two separators.
            if (!firstGroup)
            {
                menu.Items.Add(new NativeMenuItemSeparator());
            }

            firstGroup = false;

            foreach (var item in group.Items.OrderBy(x => x.ActualOrder).ThenBy(x => group.Items.IndexOf(x)))
            {
                if (item is MainMenuItem item1)
                {
                    // An item becomes a checkbox exactly when it has an IsCheckedSource, which the
                    // binding below then drives.
                    var nativeMenuItem = new NativeMenuItem
                    {
                        Header = item1.Header,
                        Command = item1.Command,
                        CommandParameter = item1.CommandParameter,
                        Gesture = item1.Gesture,
                        ToggleType = item1.IsCheckedSource == null
                            ? MenuItemToggleType.None
                            : MenuItemToggleType.CheckBox
                    };
                    if (item1.HeaderSource != null)
                        nativeMenuItem.Bind(NativeMenuItem.HeaderProperty, item1.HeaderSource.ToBinding());
                    if (item1.IsCheckedSource != null)
                        nativeMenuItem.Bind(NativeMenuItem.IsCheckedProperty, item1.IsCheckedSource.ToBinding());
                    menu.Items.Add(nativeMenuItem);
                }
                else if (item is MainMenuSub item2)
                {
                    menu.Items.Add(new NativeMenuItem
                    {
                        Header = item2.Header,
                        Menu = BuildSub(item2)
                    });
                }
            }
        }

        return menu;
    }

    private void Rebuild()
    {
        var mainMenu = GetMergedMainMenu(_mainMenus);

        // Clearing first drops entries belonging to menus removed since the last rebuild.
        Menu.Items.Clear();
        if (mainMenu?.Items != null)
        {
            foreach (var item in mainMenu.Items
                         .OrderBy(x => x.ActualOrder)
                         .ThenBy(x => mainMenu.Items.IndexOf(x)))
            {
                Menu.Items.Add(new NativeMenuItem
                {
                    Header = item.Header,
                    Menu = BuildSub(item)
                });
            }
        }
    }
}

/// <summary>
/// Shared header and optional sort key for subs and leaf items.
/// </summary>
public class MainMenuItemBase
{
    public string Header { get; set; }

    public int? Order { get; set; }

    /// <summary>
    /// A missing Order counts as 0, so unordered entries sit between negative and positive ones.
    /// </summary>
    public int ActualOrder => Order ?? 0;
}

public class MainMenuSub : MainMenuItemBase
{
    /// <summary>
    /// BuildSub reads Count without a null check, while MergeSub treats null as nothing to merge.
    /// </summary>
    public System.Collections.Generic.IList<MainMenuGroup> Groups { get; set; }
}
