/*
 * Holds back a TextBox's edits from a two-way bound Text property until the box loses focus or
 * Enter is pressed, except that clearing the box pushes an empty string at once. The static
 * constructor sends each change of Text to OnBindingValueChanged, which copies Text into the
 * TextBox, so values set from the source show in the box. Handlers are hooked in OnAttached, so
 * nothing syncs before the behavior is attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using ReactiveUI.Primitives;

namespace Peltafen.AvaloniaApp.Behaviors;

public class LostFocusUpdateBindingBehavior : Behavior<TextBox>
{
    /// <summary>
    /// Registered with TwoWay as its default mode, so a XAML binding on Text writes committed text
    /// back to the source without stating Mode.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<LostFocusUpdateBindingBehavior, string>("Text", null, false, BindingMode.TwoWay, null, null, false);

    public static readonly StyledProperty<bool> TriggerOnReturnProperty = AvaloniaProperty.Register<LostFocusUpdateBindingBehavior, bool>("TriggerOnReturn", true, false, BindingMode.TwoWay, null, null, false);

    public string Text
    {
        get { return GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public bool TriggerOnReturn
    {
        get { return GetValue(TriggerOnReturnProperty); }
        set { SetValue(TriggerOnReturnProperty, value); }
    }

    static LostFocusUpdateBindingBehavior()
    {
        // The subscription is static and covers every instance, so Sender is cast to find which
        // behavior's Text changed.
        TextProperty.Changed.SubscribePrimitives(e => ((LostFocusUpdateBindingBehavior)e.Sender).OnBindingValueChanged());
    }

    protected override void OnAttached()
    {
        base.AssociatedObject!.LostFocus += OnLostFocus;
        base.AssociatedObject!.KeyDown += OnKeyDown;
        AssociatedObject!.TextChanged += OnTextChanged;
        base.OnAttached();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Null or empty text is committed as string.Empty straight away, while a non-empty edit
        // waits for focus loss or Enter.
        if (AssociatedObject is not null && string.IsNullOrEmpty(AssociatedObject.Text))
        {
            Text = string.Empty;
        }
    }

    protected override void OnDetaching()
    {
        base.AssociatedObject!.LostFocus -= OnLostFocus;
        base.AssociatedObject!.KeyDown -= OnKeyDown;
        base.OnDetaching();
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (AssociatedObject is not null && e.Key == Key.Enter)
        {
            // Enter commits the box's current text to Text.
            Text = base.AssociatedObject.Text;
        }
    }

    void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (AssociatedObject is not null)
        {
            Text = base.AssociatedObject.Text;
        }
    }

    void OnBindingValueChanged()
    {
        if (AssociatedObject is not null)
        {
            // Also runs when the handlers above set Text, assigning the same string back to the
            // box.
            AssociatedObject.Text = Text;
        }
    }
}
