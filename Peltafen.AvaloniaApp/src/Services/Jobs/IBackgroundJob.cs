namespace Peltafen.AvaloniaApp.Services.Jobs;

// A job the BackgroundJobManager lists while it runs; its callers ask it for nothing yet.
public interface IBackgroundJob;
