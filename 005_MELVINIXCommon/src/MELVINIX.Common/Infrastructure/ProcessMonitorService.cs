/*
 * Polls, on a background task, whether each named process has a running instance and raises
 * ProcessNotRunning for each name that has none. Names are added and removed under the same lock
 * that the polling loop holds while it checks, so the set never changes mid-pass. StartMonitoring
 * launches the loop, and calling it again cancels the previous loop; StopMonitoringAsync cancels
 * and awaits it. The event is raised on every pass for as long as the process stays absent, not
 * only on the first pass.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
namespace MELVINIX.Common.Infrastructure;

public class ProcessMonitorService : IDisposable
{
    public event EventHandler<string> ProcessNotRunning;

    /// <summary>
    /// Compared case-insensitively, so adding "Notepad" after "notepad" counts as a duplicate.
    /// </summary>
    private readonly HashSet<string> _processNames;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _processNames and the token source/task pair during start.
    /// </summary>
    private readonly object _lockObject = new();
    private CancellationTokenSource _cancellationTokenSource;
    private Task _monitoringTask;
    private bool _disposed = false;

    public ProcessMonitorService(ILoggerProvider loggerProvider)
    {
        _logger = loggerProvider?.CreateLogger(nameof(ProcessMonitorService)) ?? throw new ArgumentNullException(nameof(loggerProvider));
        _processNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public void StartMonitoring(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be greater than zero");

        lock (_lockObject)
        {
            // Restarting replaces the running loop: its token is cancelled before a new one is
            // created.
            if (_monitoringTask is { IsCompleted: false })
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            _monitoringTask = Task.Run(() => MonitorProcessesAsync(interval, _cancellationTokenSource.Token));
            // Logs only faults; a loop ended by cancellation leaves the task cancelled rather than
            // faulted, so nothing is logged.
            _monitoringTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    _logger.LogError(t.Exception, "Process monitoring task failed unexpectedly");
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Names are matched the way Process.GetProcessesByName does, so they take no ".exe" extension.
    /// </summary>
    public void AddProcessToMonitor(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            throw new ArgumentException("Process name cannot be null or whitespace", nameof(processName));

        lock (_lockObject)
        {
            if (_processNames.Add(processName))
            {
                _logger.LogDebug("Added process '{processName}' to the monitoring list.", processName);
            }
            else
            {
                _logger.LogWarning("Process '{processName}' is already being monitored.", processName);
            }
        }
    }

    public void RemoveProcessToMonitor(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            throw new ArgumentException("Process name cannot be null or whitespace", nameof(processName));

        lock (_lockObject)
        {
            if (_processNames.Remove(processName))
            {
                _logger.LogInformation("Removed process '{processName}' from the monitoring list.", processName);
            }
            else
            {
                _logger.LogWarning("Process '{processName}' was not found in the monitoring list.", processName);
            }
        }
    }

    private async Task MonitorProcessesAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            lock (_lockObject)
            {
                // Iterates over a copy of the set, so the loop's enumeration stays valid even if a
                // handler adds or removes names on this thread.
                foreach (string processName in new List<string>(_processNames))
                {
                    try
                    {
                        if (!IsProcessRunning(processName))
                        {
                            _logger.LogInformation("Process {processName} is not running.", processName);
                            // Handlers run while the lock is held, so Add or Remove calls from
                            // other threads wait until this pass ends. With a 5-second interval
                            // and a process that never starts, the event fires about every 5
                            // seconds.
                            OnProcessNotRunning(processName);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred while checking process {processName}.", processName);
                    }
                }
            }

            // The delay follows a full pass, so the period is the interval plus the time the
            // checks take; cancellation ends the wait early by throwing.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsProcessRunning(string processName)
        => Process.GetProcessesByName(processName).Length != 0;

    protected virtual void OnProcessNotRunning(string processName)
        => ProcessNotRunning?.Invoke(this, processName);

    /// <summary>
    /// Does nothing when monitoring was never started or has already been stopped.
    /// </summary>
    public async Task StopMonitoringAsync()
    {
        if (_cancellationTokenSource is null)
        {
            return;
        }

        try
        {
            _cancellationTokenSource.Cancel();
            if (_monitoringTask is { IsCompleted: false })
            {
                await _monitoringTask;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while stopping the monitoring task.");
        }
        finally
        {
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Cancels the loop through its token but does not await the monitoring task.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
