// Stand-in for ReactiveMarbles.ObservableEvents' generated Events(): a Thumb's drag events as observables.
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ReactiveMarbles.ObservableEvents;

public static class ObservableEventsExtensions
{
    public static ThumbEvents Events(this Thumb item) => new(item);
}

public sealed class ThumbEvents(Thumb thumb)
{
    public IObservable<VectorEventArgs> DragStarted => thumb.GetObservable(Thumb.DragStartedEvent);
    public IObservable<VectorEventArgs> DragDelta => thumb.GetObservable(Thumb.DragDeltaEvent);
    public IObservable<VectorEventArgs> DragCompleted => thumb.GetObservable(Thumb.DragCompletedEvent);
}
