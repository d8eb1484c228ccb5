/*
 * Offers a fixed list of isometric pitch choices, each pairing an integer step with a label giving
 * its angle in degrees; Value and DefaultValue are Avalonia styled properties so they can be
 * bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

public partial class IsometricPitchSelectorView : UserControl
{
    public IsometricPitchSelectorView()
    {
        InitializeComponent();

        // Each label is asin(x/16) in degrees, rounded to a whole number: 8 gives asin(0.5) = 30°,
        // and 14 gives about 61°.
        Values = new[] {4,6,8,10,12,14}.Select(x => new Entry
        {
            Name = $"{(Math.Asin(x/16d)/Math.PI*180d):F0}°",
            Value = x
        }).ToList();
    }

    public List<Entry> Values { get; }

    public int? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int DefaultValue
    {
        get => GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    /// <summary>
    /// Nullable and one-way by default, so it follows its binding source unless a binding asks for
    /// two-way.
    /// </summary>
    public static readonly StyledProperty<int?> ValueProperty =
        AvaloniaProperty.Register<IsometricPitchSelectorView, int?>(nameof(Value), defaultBindingMode:Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<int> DefaultValueProperty =
        AvaloniaProperty.Register<IsometricPitchSelectorView, int>(nameof(DefaultValue));

    public class Entry
    {
        public required int Value { get; init; }
        public required string Name { get; init; }
    }

}
