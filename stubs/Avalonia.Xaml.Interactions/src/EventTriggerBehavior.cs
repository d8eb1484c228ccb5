// Stand-in for Avalonia.Xaml.Interactions' EventTriggerBehavior and InvokeCommandAction (the served 11.x package fails
// beside Avalonia 12): runs its actions each time the named event of the object it is attached to is raised.
using System.Reflection;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Metadata;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactions.Core;

public class EventTriggerBehavior : Behavior
{
    private EventInfo? _event;
    private Delegate? _handler;

    public static readonly StyledProperty<string> EventNameProperty =
        AvaloniaProperty.Register<EventTriggerBehavior, string>(nameof(EventName), "");

    public string EventName
    {
        get => GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    [Content]
    public AvaloniaList<IAction> Actions { get; } = [];

    protected override void OnAttached()
    {
        // the actions resolve their bindings ($parent, DataContext) from the object the behavior is attached to: they are its
        // logical children, in its logical tree while it is in one
        SetActionsParent(AssociatedObject as StyledElement);
        if (AssociatedObject is StyledElement element)
        {
            element.AttachedToLogicalTree += OnAttachedToLogicalTree;
            element.DetachedFromLogicalTree += OnDetachedFromLogicalTree;
        }
        _event = AssociatedObject!.GetType().GetEvent(EventName) ?? throw new ArgumentException($"No event {EventName} on {AssociatedObject.GetType().Name}.");
        _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, typeof(EventTriggerBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!);
        _event.AddEventHandler(AssociatedObject, _handler);
    }

    protected override void OnDetaching()
    {
        _event?.RemoveEventHandler(AssociatedObject, _handler);
        if (AssociatedObject is StyledElement element)
        {
            element.AttachedToLogicalTree -= OnAttachedToLogicalTree;
            element.DetachedFromLogicalTree -= OnDetachedFromLogicalTree;
        }
        SetActionsParent(null);
    }

    private void OnAttachedToLogicalTree(object? sender, LogicalTreeAttachmentEventArgs e)
    {
        SetActionsParent(null);
        SetActionsParent(AssociatedObject as StyledElement);
    }

    private void OnDetachedFromLogicalTree(object? sender, LogicalTreeAttachmentEventArgs e) => SetActionsParent(null);

    private void SetActionsParent(StyledElement? parent)
    {
        foreach (var action in Actions.OfType<ISetLogicalParent>())
            action.SetParent(parent);
    }

    private void OnEvent(object? sender, EventArgs e)
    {
        foreach (var action in Actions)
            action.Execute(sender, e);
    }
}

public class InvokeCommandAction : StyledElement, IAction
{
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<InvokeCommandAction, ICommand?>(nameof(Command));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<InvokeCommandAction, object?>(nameof(CommandParameter));

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public object? Execute(object? sender, object? parameter)
    {
        var commandParameter = IsSet(CommandParameterProperty) ? CommandParameter : parameter;
        if (Command?.CanExecute(commandParameter) != true)
            return false;
        Command.Execute(commandParameter);
        return true;
    }
}
