// Stand-in for Serilog.Sinks.Observable: WriteTo.Observers publishes each log event to the subscribers of an IObservable<LogEvent>.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public static class LoggerConfigurationObservableExtensions
{
    public static LoggerConfiguration Observers(this LoggerSinkConfiguration sinkConfiguration,
        Action<IObservable<LogEvent>> configureObservers, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
    {
        var sink = new ObservableSink();
        configureObservers(sink);
        return sinkConfiguration.Sink(sink, restrictedToMinimumLevel);
    }

    private sealed class ObservableSink : ILogEventSink, IObservable<LogEvent>, IDisposable
    {
        private volatile IObserver<LogEvent>[] _observers = [];
        private readonly object _lock = new();

        public IDisposable Subscribe(IObserver<LogEvent> observer)
        {
            lock (_lock)
                _observers = [.. _observers, observer];
            return new Unsubscriber(this, observer);
        }

        public void Emit(LogEvent logEvent)
        {
            foreach (var observer in _observers)
                observer.OnNext(logEvent);
        }

        public void Dispose()
        {
            foreach (var observer in _observers)
                observer.OnCompleted();
        }

        private sealed class Unsubscriber(ObservableSink sink, IObserver<LogEvent> observer) : IDisposable
        {
            public void Dispose()
            {
                lock (sink._lock)
                    sink._observers = sink._observers.Where(o => o != observer).ToArray();
            }
        }
    }
}
