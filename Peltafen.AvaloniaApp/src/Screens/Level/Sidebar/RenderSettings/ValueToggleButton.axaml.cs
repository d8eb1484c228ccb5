/*
 * Lets a clickable control select one value out of several. Clicking copies Value into Target, and
 * IsChecked reports whether Target now equals Value, falling back to comparing Value with
 * DefaultValue while Target is null. Changes to Target or Value re-announce IsChecked so that
 * bindings refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

public partial class ValueToggleButton : UserControl
{
    public static readonly StyledProperty<object?> TargetProperty = AvaloniaProperty.Register<ValueToggleButton, object?>(nameof(Target));
    public static readonly StyledProperty<object?> ValueProperty = AvaloniaProperty.Register<ValueToggleButton, object?>(nameof(Value));
    public static readonly StyledProperty<object?> DefaultValueProperty = AvaloniaProperty.Register<ValueToggleButton, object?>(nameof(DefaultValue));
    public static readonly StyledProperty<object?> ContentProperty = AvaloniaProperty.Register<ValueToggleButton, object?>(nameof(Content));
    /// <summary>
    /// IsChecked is read-only and has no backing field, so it is recomputed on each read.
    /// </summary>
    public static readonly DirectProperty<ValueToggleButton, bool> IsCheckedProperty =
        AvaloniaProperty.RegisterDirect<ValueToggleButton, bool>(nameof(IsChecked), o => o.IsChecked);

    public ValueToggleButton()
    {
        InitializeComponent();
    }

    public object? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public object? DefaultValue
    {
        get => GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool IsChecked
    {
        get
        {
            if (Target is not null)
            {
                return Equals(Target, Value);
            }

            // With no Target, the button whose Value matches DefaultValue shows as checked. Equals
            // treats two nulls as equal.
            return Equals(Value, DefaultValue);
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Either side of the Target and Value comparison can change the result, so both trigger a
        // notification.
        if (change.Property == TargetProperty || change.Property == ValueProperty)
        {
            RaisePropertyChanged(IsCheckedProperty, false, IsChecked);
        }
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        // After this, IsChecked is true unless Value is null.
        Target = Value;
    }
}
