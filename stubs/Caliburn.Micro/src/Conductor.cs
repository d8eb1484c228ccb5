// Stand-in for Caliburn.Micro's Conductor<T>: one active item, activated and deactivated with its conductor.
using ReactiveUI;

namespace Caliburn.Micro;

public class Conductor<T> : Screen, IConductor where T : class
{
    private T? _activeItem;

    public T? ActiveItem
    {
        get => _activeItem;
        private set => this.RaiseAndSetIfChanged(ref _activeItem, value);
    }

    // Closes the previous item; the new one is activated now if this conductor is active, else when it activates.
    public virtual async Task ActivateItemAsync(T? item, CancellationToken cancellationToken = default)
    {
        if (item != null && ReferenceEquals(item, ActiveItem))
        {
            if (IsActive && item is Screen same)
                await same.ActivateAsync(cancellationToken);
            return;
        }
        if (ActiveItem is Screen previous)
            await previous.DeactivateAsync(true, cancellationToken);
        if (item is Screen screen)
        {
            screen.Parent = this;
            if (IsActive)
                await screen.ActivateAsync(cancellationToken);
        }
        ActiveItem = item;
    }

    Task IConductor.CloseItemAsync(object item) =>
        ReferenceEquals(item, ActiveItem) ? ActivateItemAsync(null) : (item as Screen)?.DeactivateAsync(true) ?? Task.CompletedTask;

    protected override async Task OnActivatedAsync(CancellationToken cancellationToken)
    {
        if (ActiveItem is Screen screen)
            await screen.ActivateAsync(cancellationToken);
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        if (ActiveItem is Screen screen)
            await screen.DeactivateAsync(close, cancellationToken);
    }
}
