/*
 * Exposes background jobs as a Caliburn.Micro observable collection.
 */
using Caliburn.Micro;

namespace Peltafen.AvaloniaApp.Services.Jobs;

public interface IBackgroundJobManager
{
    IObservableCollection<IBackgroundJob> Jobs { get; }
}
