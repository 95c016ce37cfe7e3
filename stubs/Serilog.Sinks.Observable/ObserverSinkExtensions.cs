// Stand-in for Serilog.Sinks.Observable's WriteTo.Observers: the events go to a Subject<LogEvent> that the caller's configure action subscribes to.
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class ObserverSinkExtensions
    {
        public static LoggerConfiguration Observers(
            this LoggerSinkConfiguration sinkConfiguration,
            Action<IObservable<LogEvent>> configure,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            LoggingLevelSwitch levelSwitch = null)
        {
            ObserverSink sink = new ObserverSink();
            configure(sink.Events);
            return sinkConfiguration.Sink(sink, restrictedToMinimumLevel, levelSwitch);
        }

        private sealed class ObserverSink : ILogEventSink, IDisposable
        {
            private readonly Subject<LogEvent> _subject = new Subject<LogEvent>();
            private readonly object _lock = new object();

            public IObservable<LogEvent> Events => _subject.AsObservable();

            // Events are logged from any thread; observers get them one at a time.
            public void Emit(LogEvent logEvent)
            {
                lock (_lock)
                {
                    _subject.OnNext(logEvent);
                }
            }

            public void Dispose()
            {
                lock (_lock)
                {
                    _subject.OnCompleted();
                    _subject.Dispose();
                }
            }
        }
    }
}
