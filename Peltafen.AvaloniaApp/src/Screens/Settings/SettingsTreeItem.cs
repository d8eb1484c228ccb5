/*
 * Reactive tree node with a title, child nodes and an expansion flag that raise change
 * notifications, plus a required factory for its Caliburn.Micro screen.
 */
using System;
using System.Collections.Generic;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Settings;

public partial class SettingsTreeItem : ReactiveUI.ReactiveObject
{
    public SettingsTreeItem()
    {
        // Every node starts expanded.
        IsExpanded = true;
    }

    /// <summary>
    /// Must be set in an object initializer and stays fixed afterwards.
    /// </summary>
    public required Func<Caliburn.Micro.Screen> ViewModelFactory { get; init; }

    [Reactive]
    public partial string Title { get; set; }

    [Reactive] public partial IList<SettingsTreeItem> Items { get; set; }

    [Reactive] public partial bool IsExpanded { get; set; }
}
