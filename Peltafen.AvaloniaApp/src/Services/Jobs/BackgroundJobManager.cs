using Caliburn.Micro;
using ReactiveUI;

namespace Peltafen.AvaloniaApp.Services.Jobs
{
    /// <summary>
    /// Background job manager.
    /// </summary>
    public class BackgroundJobManager : ReactiveObject, IBackgroundJobManager
    {
        /// <summary>
        /// Create job manager.
        /// </summary>
        public BackgroundJobManager()
        {
            // Caliburn's BindableCollection raises change notifications on the UI thread, so views
            // bound to Jobs update there.
            Jobs = new BindableCollection<IBackgroundJob>();
        }

        /// <inheritdoc/>
        public IObservableCollection<IBackgroundJob> Jobs { get; }
    }
}
