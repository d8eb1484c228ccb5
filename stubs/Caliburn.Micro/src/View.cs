// Stand-in for Caliburn.Micro's View.Model attached property: shows the model as the ContentControl's content,
// so the app's data templates (view located by naming convention) build its view.
using Avalonia;
using Avalonia.Controls;

namespace Caliburn.Micro;

public static class View
{
    public static readonly AttachedProperty<object?> ModelProperty =
        AvaloniaProperty.RegisterAttached<ContentControl, object?>("Model", typeof(View));

    static View() => ModelProperty.Changed.AddClassHandler<ContentControl>((control, e) => control.Content = e.NewValue);

    public static object? GetModel(ContentControl control) => control.GetValue(ModelProperty);

    public static void SetModel(ContentControl control, object? value) => control.SetValue(ModelProperty, value);
}
