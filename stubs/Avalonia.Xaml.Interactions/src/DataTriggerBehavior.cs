// Stand-in for Avalonia.Xaml.Interactions' DataTriggerBehavior and Interactivity's IAction (the served 11.x packages fail
// beside Avalonia 12): runs its actions each time the bound value comes to equal Value (compared in the bound value's type).
using System.ComponentModel;
using Avalonia.Collections;
using Avalonia.Metadata;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactivity
{
    public interface IAction
    {
        object? Execute(object? sender, object? parameter);
    }
}

namespace Avalonia.Xaml.Interactions.Core
{
    public class DataTriggerBehavior : Behavior
    {
        public static readonly StyledProperty<object?> BindingProperty =
            AvaloniaProperty.Register<DataTriggerBehavior, object?>(nameof(Binding));

        public static readonly StyledProperty<object?> ValueProperty =
            AvaloniaProperty.Register<DataTriggerBehavior, object?>(nameof(Value));

        public object? Binding
        {
            get => GetValue(BindingProperty);
            set => SetValue(BindingProperty, value);
        }

        public object? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        [Content]
        public AvaloniaList<IAction> Actions { get; } = [];

        protected override void OnAttached() => Evaluate();

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == BindingProperty || change.Property == ValueProperty)
                Evaluate();
        }

        private void Evaluate()
        {
            if (AssociatedObject == null || !Equals(Binding, ConvertTo(Value, Binding?.GetType())))
                return;
            foreach (var action in Actions)
                action.Execute(AssociatedObject, null);
        }

        private static object? ConvertTo(object? value, Type? type) =>
            value is string text && type != null && type != typeof(string) ? TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text) : value;
    }
}
