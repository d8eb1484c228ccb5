// Stand-in for Avalonia.Xaml.Interactivity's Behavior / Behavior<T> (the served 11.x package fails to load beside Avalonia 12):
// attached to one object, it takes that object's DataContext so bindings on the behavior resolve.
using System.Collections.ObjectModel;

namespace Avalonia.Xaml.Interactivity;

public abstract class Behavior : StyledElement
{
    public AvaloniaObject? AssociatedObject { get; private set; }

    public virtual void Attach(AvaloniaObject associatedObject)
    {
        AssociatedObject = associatedObject;
        if (associatedObject is StyledElement element)
            this[!DataContextProperty] = element[!DataContextProperty];
        OnAttached();
    }

    public void Detach()
    {
        OnDetaching();
        ClearValue(DataContextProperty);
        AssociatedObject = null;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}

public abstract class Behavior<T> : Behavior where T : AvaloniaObject
{
    public new T? AssociatedObject => (T?)base.AssociatedObject;

    public override void Attach(AvaloniaObject associatedObject) =>
        base.Attach(associatedObject as T ?? throw new ArgumentException($"{GetType().Name} attaches only to {typeof(T).Name}."));
}

// The behaviors of one object: each is attached when added and detached when removed.
public sealed class BehaviorCollection(AvaloniaObject owner) : Collection<Behavior>
{
    protected override void InsertItem(int index, Behavior item)
    {
        base.InsertItem(index, item);
        item.Attach(owner);
    }

    protected override void SetItem(int index, Behavior item)
    {
        this[index].Detach();
        base.SetItem(index, item);
        item.Attach(owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
            item.Detach();
        base.ClearItems();
    }
}

public static class Interaction
{
    public static readonly AttachedProperty<BehaviorCollection?> BehaviorsProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, BehaviorCollection?>("Behaviors", typeof(Interaction));

    public static BehaviorCollection GetBehaviors(AvaloniaObject obj)
    {
        var behaviors = obj.GetValue(BehaviorsProperty);
        if (behaviors == null)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
        }
        return behaviors;
    }
}
