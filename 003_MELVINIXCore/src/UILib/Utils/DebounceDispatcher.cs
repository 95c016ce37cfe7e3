using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace UILib.Utils
{
    /// <summary>
    /// Runs an action once calls have stopped coming for a while: each Debounce call restarts the wait and replaces the action.
    /// The action runs on the dispatcher (the given one, else the application's) with the given priority.
    /// </summary>
    public class DebounceDispatcher
    {
        private readonly object _lock = new object();
        private readonly DispatcherPriority _priority;
        private readonly Dispatcher _dispatcher;
        private Timer _timer;

        public DebounceDispatcher(DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Dispatcher dispatcher = null)
        {
            _priority = priority;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Runs the action with the parameter after interval milliseconds unless Debounce or Cancel is called again before.
        /// </summary>
        public void Debounce(int interval, Action<object> action, object param = null)
        {
            lock (_lock)
            {
                _timer?.Dispose();
                Timer timer = null;
                timer = new Timer(_ => Fire(timer, action, param));
                _timer = timer;
                timer.Change(Math.Max(0, interval), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Drops the pending action, if any.
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Fire(Timer timer, Action<object> action, object param)
        {
            lock (_lock)
            {
                if (!ReferenceEquals(_timer, timer))
                {
                    return;
                }

                _timer.Dispose();
                _timer = null;
            }

            Dispatcher dispatcher = _dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                action(param);
                return;
            }

            dispatcher.InvokeAsync(() => action(param), _priority);
        }
    }
}
