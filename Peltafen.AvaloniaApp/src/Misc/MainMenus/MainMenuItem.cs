/*
 * Holds a leaf menu entry's command, parameter and shortcut, plus optional observables that keep
 * its header live and make it a checkbox.
 */
using System;
using System.Windows.Input;
using Avalonia.Input;

namespace Peltafen.AvaloniaApp.Misc.MainMenus;

public class MainMenuItem : MainMenuItemBase
{
    public ICommand Command { get; set; }

    public object CommandParameter { get; set; }

    public KeyGesture Gesture { get; set; }

    public IObservable<string> HeaderSource { get; set; }

    public IObservable<bool> IsCheckedSource { get; set; }
}
