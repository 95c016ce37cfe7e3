/*
 * Tracks whether the orchestrator is alive by checking that its process exists, then connecting
 * over the pipe communicator and sending a heartbeat, and raises HealthStatusChanged only when the
 * boolean result flips. StartMonitoringAsync launches a background loop that waits the configured
 * interval, runs CheckHealthAsync and, on failure, re-checks up to three times two seconds apart.
 * Every check goes through UpdateHealthStatus, which writes the shared status and timestamp under
 * one lock and raises the event outside it. StopMonitoringAsync and Dispose detach the task and
 * token source under that lock before cancelling them, so after a stop a later
 * StartMonitoringAsync can build a fresh loop.
 */
using Microsoft.Extensions.Logging;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Common.Helpers;


namespace MELVINIX.Orchestrator.Core.Client;


/// <summary>
/// Monitors the health of the orchestrator process and reports changes in its health status.
/// </summary>
public class OrchestratorHealthMonitor : IDisposable
{
    private readonly ILogger _logger;
    private readonly ILoggerProvider _loggerProvider;
    private readonly OrchestratorPipeCommunicator _communicator;
    private readonly OrchestratorConfiguration _configuration;
    /// <summary>
    /// Guards _monitoringTask, _monitoringCts, _lastHealthStatus and _lastHealthCheck; every read
    /// or write of these goes through it.
    /// </summary>
    private readonly object _lockObject = new();
    private CancellationTokenSource? _monitoringCts;
    private Task? _monitoringTask;
    /// <summary>
    /// Volatile because PrepareForStartupAsync, CheckHealthAsync and Dispose read it outside the
    /// lock.
    /// </summary>
    private volatile bool _disposed;

    private DateTime _lastHealthCheck;
    /// <summary>
    /// Starts as false, so the first healthy check counts as a change and raises
    /// HealthStatusChanged.
    /// </summary>
    private bool _lastHealthStatus;

    /// <summary>
    /// Gets the current health status of the orchestrator.
    /// </summary>
    public bool IsHealthy
    {
        get
        {
            lock (_lockObject)
            {
                return _lastHealthStatus;
            }
        }
    }

    /// <summary>
    /// Gets the timestamp of the last health check.
    /// </summary>
    public DateTime LastHealthCheck
    {
        get
        {
            lock (_lockObject)
            {
                return _lastHealthCheck;
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the OrchestratorHealthMonitor class.
    /// </summary>
    public OrchestratorHealthMonitor(ILoggerProvider loggerProvider, OrchestratorPipeCommunicator communicator, OrchestratorConfiguration configuration)
    {
        _loggerProvider = loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider));
        _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = _loggerProvider.CreateLogger(nameof(OrchestratorHealthMonitor));
        _lastHealthCheck = DateTime.UtcNow;
        _lastHealthStatus = false;
    }

    /// <summary>
    /// Starts monitoring the health of the orchestrator.
    /// </summary>
    public Task StartMonitoringAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // A second start while a loop exists returns without effect, and the token passed on
            // that call is ignored.
            if (_monitoringTask != null)
            {
                _logger.LogDebug("Health monitoring already started");
                return Task.CompletedTask;
            }

            // Checked after the running test, but Dispose clears _monitoringTask, so starting
            // after disposal reaches this throw.
            if (_disposed)
                throw new ObjectDisposedException(nameof(OrchestratorHealthMonitor));

            _logger.LogInformation("Starting orchestrator health monitoring");

            // Linking lets either the caller's token or StopMonitoringAsync/Dispose cancel the
            // loop.
            _monitoringCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Task.Run returns at once, so this method completes before any health check runs; if
            // cancellationToken is already cancelled, the task is created cancelled and the loop
            // never runs.
            _monitoringTask = Task.Run(() => MonitorHealthLoopAsync(_monitoringCts.Token), cancellationToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Prepares health monitoring for an orchestrator (re)start: when no monitoring is active, the last
    /// health status is reset so the started orchestrator's first check is reported as a change.
    /// </summary>
    public Task PrepareForStartupAsync()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(OrchestratorHealthMonitor));

        lock (_lockObject)
        {
            if (_monitoringTask != null)
            {
                _logger.LogDebug("Health monitoring active, nothing to prepare for startup");
                return Task.CompletedTask;
            }

            // Reset only when no loop is running: the next healthy check then flips false to true
            // and raises the event for the newly started orchestrator.
            _lastHealthStatus = false;
            _lastHealthCheck = DateTime.UtcNow;
        }

        _logger.LogDebug("Health monitoring prepared for orchestrator startup");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops monitoring the health of the orchestrator.
    /// </summary>
    public async Task StopMonitoringAsync(bool isGracefulShutdown = false)
    {
        Task? monitoringTask;
        CancellationTokenSource? cts;

        lock (_lockObject)
        {
            if (_monitoringTask == null)
            {
                _logger.LogDebug("Health monitoring not active");
                return;
            }

            _logger.LogInformation("Stopping orchestrator health monitoring{Reason}",
                isGracefulShutdown ? " (graceful shutdown)" : string.Empty);
            // Taking and clearing both fields under the lock means only one of several concurrent
            // stop calls gets the task; the others log "not active" and return.
            monitoringTask = _monitoringTask;
            cts = _monitoringCts;
            _monitoringTask = null;
            _monitoringCts = null;
        }

        try
        {
            // Cancellation wakes the Task.Delay in the loop, whose outer catch absorbs it, so the
            // await below normally completes without throwing.
            cts?.CancelAsync();

            if (monitoringTask != null)
            {
                // OperationCanceledException reaches here mainly when Task.Run received an
                // already-cancelled token and the task itself is cancelled.
                await monitoringTask.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when cancelling
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping health monitoring");
        }
        finally
        {
            // Disposed only after the await, so the loop no longer uses the token; the token
            // source is disposed whether stopping succeeded or failed.
            cts?.Dispose();

            _logger.LogInformation("Orchestrator health monitoring stopped");
        }
    }

    /// <summary>
    /// Performs an immediate health check.
    /// </summary>
    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // After disposal this returns false without touching the stored status or raising the
        // event.
        if (_disposed)
            return false;

        _logger.LogDebug("Performing health check");

        try
        {
            // Check if process is still running
            bool processRunning = ProcessUtils.IsProcessRunning(_configuration.ExecutableName);
            // A missing process short-circuits the check, so no pipe connection is tried.
            if (!processRunning)
            {
                _logger.LogWarning("Orchestrator process is not running");
                UpdateHealthStatus(false, processRunning);
                return false;
            }

            // Check if we can connect to the orchestrator
            if (!_communicator.IsConnected)
            {
                try
                {
                    _logger.LogDebug("Connecting to orchestrator for health check");
                    await _communicator.ConnectAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to connect to orchestrator for health check");
                    UpdateHealthStatus(false, processRunning);
                    return false;
                }
            }

            // Send heartbeat and wait for response
            bool isHealthy = await _communicator.SendHeartbeatAsync(cancellationToken).ConfigureAwait(false);

            UpdateHealthStatus(isHealthy, processRunning);
            return isHealthy;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed with exception");
            // The process is queried again so the event arguments reflect its actual state even
            // though the exception came from the pipe work.
            bool processRunning = ProcessUtils.IsProcessRunning(_configuration.ExecutableName);
            UpdateHealthStatus(false, processRunning);
            return false;
        }
    }

    /// <summary>
    /// Releases all resources used by the OrchestratorHealthMonitor.
    /// </summary>
    public void Dispose()
    {
        // Dispose is synchronous, so it cancels with Cancel rather than CancelAsync and blocks on
        // the task below.
        if (_disposed) return;

        _disposed = true;

        Task? monitoringTask = null;
        CancellationTokenSource? cts = null;
        lock (_lockObject)
        {
            monitoringTask = _monitoringTask;
            cts = _monitoringCts;
            _monitoringTask = null;
            _monitoringCts = null;
        }

        try
        {
            cts?.Cancel();

            // Wait for monitoring task to complete (with timeout)
            if (monitoringTask != null)
            {
                try
                {
                    // If the loop has not finished within 5 seconds, Wait returns false and
                    // disposal continues without it.
                    monitoringTask.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
                {
                    // Expected when cancelling
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error waiting for monitoring task to complete during dispose");
                }
            }
        }
        finally
        {
            cts?.Dispose();
            _logger.LogDebug($"{nameof(OrchestratorHealthMonitor)} disposed.");
        }
    }

    /// <summary>
    /// Event fired when health status changes.
    /// </summary>
    public event EventHandler<OrchestratorHealthStatusEventArgs>? HealthStatusChanged;

    /// <summary>
    /// Change detection and the state update happen together under the lock; the event is raised
    /// after releasing it, so slow handlers do not block readers of IsHealthy or LastHealthCheck.
    /// Example: stored true, new false gives statusChanged true, one event and the "became
    /// unresponsive" error; a second false only refreshes the timestamp.
    /// </summary>
    private void UpdateHealthStatus(bool isHealthy, bool processRunning)
    {
        bool statusChanged;
        bool previousStatus;
        DateTime checkTime;

        lock (_lockObject)
        {
            statusChanged = _lastHealthStatus != isHealthy;
            previousStatus = _lastHealthStatus;
            _lastHealthStatus = isHealthy;
            _lastHealthCheck = DateTime.UtcNow;
            checkTime = _lastHealthCheck;
        }

        if (statusChanged)
        {
            _logger.LogInformation("Orchestrator health status changed from {Previous} to {Current}",
                previousStatus ? "Healthy" : "Unhealthy", isHealthy ? "Healthy" : "Unhealthy");

            var eventArgs = new OrchestratorHealthStatusEventArgs
            {
                IsHealthy = isHealthy,
                Timestamp = checkTime,
                ProcessRunning = processRunning
            };

            try
            {
                // Handler exceptions are logged and swallowed so a failing subscriber cannot make
                // the check itself fail.
                HealthStatusChanged?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in health status changed event handler");
            }

            // Log critical issues
            if (!isHealthy && previousStatus)
            {
                _logger.LogError("Orchestrator became unresponsive or crashed");
            }
        }
    }

    private async Task MonitorHealthLoopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Health monitoring loop started");

        // The interval is read once, when the loop starts.
        var interval = _configuration.HealthCheckInterval;
        _logger.LogInformation("Health check interval: {Interval}", interval);

        // Rapid re-check parameters when unhealthy is detected
        var rapidRecheckDelay = TimeSpan.FromSeconds(2);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first check runs one full interval after
                    // monitoring starts.
                    await Task.Delay(interval, cancellationToken).ConfigureAwait(false);

                    // CheckHealthAsync catches every exception, so a cancellation during connect
                    // or heartbeat shows up as false here; the next Task.Delay then throws
                    // OperationCanceledException.
                    bool isHealthy = await CheckHealthAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // Example: with three re-checks two seconds apart, a persistent failure is
                    // confirmed about six seconds after the first failed check, plus the time the
                    // checks take; the loop then waits a full interval again.
                    if (!isHealthy)
                    {
                        _logger.LogWarning("Orchestrator unhealthy, performing rapid re-checks");

                        // Perform up to 3 rapid re-checks
                        for (int attempt = 0; attempt < 3 && !cancellationToken.IsCancellationRequested; attempt++)
                        {
                            await Task.Delay(rapidRecheckDelay, cancellationToken).ConfigureAwait(false);

                            isHealthy = await CheckHealthAsync(cancellationToken).ConfigureAwait(false);

                            if (isHealthy)
                            {
                                _logger.LogInformation("Orchestrator recovered on re-check {Attempt}", attempt + 1);
                                break;
                            }
                        }

                        if (!isHealthy)
                        {
                            _logger.LogError("Orchestrator confirmed unhealthy after multiple checks");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation leaves the while loop through the outer catch,
                    // while other errors are logged below and the loop carries on.
                    throw; // Re-throw to exit loop
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in health monitoring loop");
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Health monitoring loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in health monitoring loop");
            // A fatal loop error marks the orchestrator unhealthy, using the current process state
            // for the event.
            UpdateHealthStatus(false, ProcessUtils.IsProcessRunning(_configuration.ExecutableName));
        }
        finally
        {

            _logger.LogInformation("Health monitoring loop ended");
        }
    }
}
