// Stand-in for Avalonia.Xaml.Interactions.Custom's AddClassAction and RemoveClassAction (the served 11.x package fails
// beside Avalonia 12): add or remove a style class on StyledElement, or on the sender when none is given.
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactions.Custom;

public abstract class ClassAction : StyledElement, IAction
{
    public static readonly StyledProperty<string> ClassNameProperty =
        AvaloniaProperty.Register<ClassAction, string>(nameof(ClassName), "");

    public static readonly StyledProperty<StyledElement?> StyledElementProperty =
        AvaloniaProperty.Register<ClassAction, StyledElement?>(nameof(StyledElement));

    public string ClassName
    {
        get => GetValue(ClassNameProperty);
        set => SetValue(ClassNameProperty, value);
    }

    public StyledElement? StyledElement
    {
        get => GetValue(StyledElementProperty);
        set => SetValue(StyledElementProperty, value);
    }

    public object? Execute(object? sender, object? parameter)
    {
        if ((StyledElement ?? sender as StyledElement) is not { } target || string.IsNullOrEmpty(ClassName))
            return false;
        Apply(target.Classes);
        return true;
    }

    protected abstract void Apply(Classes classes);
}

public class AddClassAction : ClassAction
{
    protected override void Apply(Classes classes)
    {
        if (!classes.Contains(ClassName))
            classes.Add(ClassName);
    }
}

public class RemoveClassAction : ClassAction
{
    protected override void Apply(Classes classes) => classes.Remove(ClassName);
}
