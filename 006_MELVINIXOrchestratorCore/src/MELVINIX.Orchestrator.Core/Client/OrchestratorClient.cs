/*
 * Runs commands on a separate orchestrator process for its callers. ExecuteAsync makes sure a
 * process is running, starting one when none answers, then connects over a named pipe, sends one
 * command and waits for its result. Failures inside that work come back as failed results rather
 * than exceptions. The constructor wires a pipe communicator, a health monitor and a process
 * manager. The communicator's progress callback and the process manager's crash event are routed
 * back into this class, which republishes them as ProgressUpdated and OperationCompleted. The
 * shared _startedOrchestratorProcess flag records whether this instance launched the process, and
 * only then do failure cleanup and Dispose shut that process down.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Installation;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Exceptions;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace MELVINIX.Orchestrator.Core.Client;

/// <summary>
/// Main client for communicating with the Orchestrator process
/// </summary>
public class OrchestratorClient : IDisposable
{
    private readonly OrchestratorConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly ILoggerProvider _loggerProvider;
    private readonly OrchestratorProcessManager _processManager;
    private readonly OrchestratorPipeCommunicator _communicator;
    private readonly OrchestratorHealthMonitor _healthMonitor;
    private readonly ManagedProductRegistry _managedProductRegistry;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Read without a lock by every public entry point; it is set only at the very end of
    /// Dispose(bool), after all teardown steps have run.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Touched only through Interlocked. It becomes 1 in PrepareOrchestratorAsync when this
    /// instance launched the process. It returns to 0 only in CleanupOrchestratorOnFailureAsync, so
    /// after a successful run it stays 1 and Dispose will request shutdown.
    /// </summary>
    private int _startedOrchestratorProcess = 0; // Interlocked flag: 1 = true, 0 = false

    /// <summary>
    /// Event raised when progress information is received from the orchestrator
    /// </summary>
    public event EventHandler<OrchestratorProgressEventArgs>? ProgressUpdated;

    /// <summary>
    /// Event raised when an operation completes
    /// </summary>
    public event EventHandler<OrchestratorCompletionEventArgs>? OperationCompleted;

    /// <summary>
    /// Initializes a new instance of the OrchestratorClient class
    /// </summary>
    /// <param name="configuration">Orchestrator configuration</param>
    /// <param name="loggerProvider">Logger provider for creating loggers</param>
    /// <param name="telemetryService">Telemetry service for recording metrics and errors</param>
    /// <param name="managedProductRegistry">Registry service for status management</param>
    public OrchestratorClient(
        OrchestratorConfiguration configuration,
        ILoggerProvider loggerProvider,
        ITelemetryService telemetryService,
        ManagedProductRegistry managedProductRegistry)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _loggerProvider = loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _managedProductRegistry = managedProductRegistry ?? throw new ArgumentNullException(nameof(managedProductRegistry));
        _logger = _loggerProvider.CreateLogger(nameof(OrchestratorClient));

        // Construction order follows the dependencies: the health monitor takes the communicator,
        // and the process manager takes the health monitor. OnProgressReceived is handed in as the
        // callback through which pipe progress reaches ProgressUpdated.
        _communicator = new OrchestratorPipeCommunicator(_loggerProvider, OnProgressReceived);
        _healthMonitor = new OrchestratorHealthMonitor(_loggerProvider, _communicator, _configuration);
        _processManager = new OrchestratorProcessManager(_loggerProvider, _configuration, _healthMonitor);

        // Crash notifications are forwarded to the communicator through
        // OnOrchestratorProcessCrashed; Dispose removes this subscription before tearing the
        // communicator down.
        _processManager.ProcessCrashed += OnOrchestratorProcessCrashed;
        _logger.LogInformation("OrchestratorClient initialized with configuration");
    }

    /// <summary>
    /// Executes an operation on the orchestrator
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    public async Task<OrchestratorResult> ExecuteAsync(OrchestratorCommand command, CancellationToken cancellationToken = default)
    {
        // Validation runs outside the try, so a null command or a disposed client throws straight
        // to the caller instead of becoming a failed result.
        ValidateCommand(command);

        // Every log entry of this operation carries Action, ProductAccess and Mode until the
        // method returns; a null scope from the provider is fine, because using accepts null.
        using var _ = CreateLoggingScope(command);
        // Used only to compute ExecutionTime for results built here on failure; a successful
        // result keeps whatever timing the orchestrator reported.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Starting orchestrator operation with auto-shutdown: {AutoShutdown}",
                _configuration.AutoShutdownAfterOperations);

            // Starting or connecting to the process and starting monitoring must finish before the
            // command is sent, because the send relies on an open pipe.
            await PrepareOrchestratorAsync(cancellationToken).ConfigureAwait(false);

            var result = await ExecuteCommandAsync(command, cancellationToken).ConfigureAwait(false);

            // Reached only on the success path; failures skip it and go through
            // CreateErrorResultAsync, which may kill the process instead.
            await HandleAutoShutdownAsync().ConfigureAwait(false);

            return result;
        }
        catch (OrchestratorException ex) when (ex.Message.Contains("Orchestrator mutex already acquired", StringComparison.OrdinalIgnoreCase))
        {
            // No cleanup runs here, so a process this instance may have started is left alone; the
            // caller gets MutexAlreadyAcquired.
            return CreateMutexAlreadyAcquiredResult(startTime, command);
        }
        catch (OrchestratorException ex)
        {
            // Uses the exit code carried by the exception when it has one, and OperationError
            // otherwise.
            return await CreateErrorResultAsync(ex, "Orchestrator operation failed", ex.ExitCode ?? InstallerExitCode.OperationError, ex.Message, startTime, command).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // This also receives the "Invalid response from orchestrator" error thrown by
            // ExecuteCommandAsync when the pipe returns no result.
            return await CreateErrorResultAsync(ex, "Invalid operation", InstallerExitCode.OperationError, $"Invalid operation: {ex.Message}", startTime, command).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            return await CreateErrorResultAsync(ex, "Orchestrator operation timed out", InstallerExitCode.OperationError, $"Operation timed out: {ex.Message}", startTime, command).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // OperationCanceledException from a cancelled token lands here too, so cancellation
            // ends as a failed OperationError result rather than an exception.
            return await CreateErrorResultAsync(ex, "Unexpected error during orchestrator operation", InstallerExitCode.OperationError, $"Unexpected error: {ex.Message}", startTime, command).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists all active operations
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of operation statuses</returns>
    public async Task<List<OperationStatus>> ListOperationsAsync(CancellationToken cancellationToken = default)
    {
        // Unlike ExecuteAsync, this method reports a disposed client and any later failure by
        // throwing.
        if (_disposed)
            throw new ObjectDisposedException(nameof(OrchestratorClient));

        try
        {
            // Ensure we're connected to the orchestrator
            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);

            // Request operations list
            var operations = await _communicator.ListOperationsAsync(cancellationToken).ConfigureAwait(false);

            // A null reply becomes an empty list, so callers can enumerate without a null check.
            return operations ?? new List<OperationStatus>();
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown unchanged, so callers see the original type.
            _logger.LogError(ex, "Failed to list operations");
            throw;
        }
    }

    /// <summary>
    /// Gets all active (non-completed, non-failed) operations
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of active operation statuses</returns>
    public async Task<List<OperationStatus>> GetActiveOperationsAsync(CancellationToken cancellationToken = default)
    {
        // Exceptions from listing, including ObjectDisposedException, propagate unchanged.
        var allOperations = await ListOperationsAsync(cancellationToken).ConfigureAwait(false);
        // Keeps every phase other than Completed and Failed; the spread builds a new list, so the
        // caller's copy is independent of the one returned by ListOperationsAsync.
        return [.. allOperations.Where(op =>
            op.CurrentPhase != OperationPhase.Completed &&
            op.CurrentPhase != OperationPhase.Failed)];
    }

    /// <summary>
    /// Kills regardless of which instance started the process, and leaves
    /// _startedOrchestratorProcess untouched. Monitoring is stopped before the kill, and errors
    /// from either step are logged, never thrown.
    /// </summary>
    public async Task ForceKillOrchestratorAsync()
    {
        _logger.LogInformation("Force killing orchestrator processes");
        try
        {
            await _healthMonitor.StopMonitoringAsync(false).ConfigureAwait(false);
            await _processManager.ForceKillOrchestratorAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error force killing orchestrator processes");
        }
    }

    /// <summary>
    /// Never throws and never launches a process. It returns false when disposed, when no process
    /// is found, when the health check fails, or on any exception.
    /// </summary>
    public async Task<bool> TryConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            return false;
        }

        try
        {
            // Check if already connected
            if (await _communicator.IsConnectedAsync().ConfigureAwait(false))
            {
                _logger.LogInformation("Already connected to orchestrator instance");
                return true;
            }

            _logger.LogInformation("Attempting to connect to existing orchestrator instance");

            // Try to connect without starting the orchestrator
            if (!await _processManager.IsOrchestratorRunningAsync().ConfigureAwait(false))
            {
                _logger.LogInformation("No orchestrator process found");
                return false;
            }

            // The connection is attempted only after a running process has been confirmed, so a
            // missing process returns false without a pipe attempt.
            await _communicator.ConnectAsync(cancellationToken).ConfigureAwait(false);

            // Test the connection internaly (without UAC since process is alealy running)
            bool isHealthy = await _healthMonitor.CheckHealthAsync(cancellationToken).ConfigureAwait(false);

            if (isHealthy)
            {
                _logger.LogInformation("Successfully connected to existing orchestrator");
                return true;
            }
            else
            {
                _logger.LogWarning("Connected but orchestrator is not responsive");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug because the failure is reported to the caller as false.
            _logger.LogDebug(ex, "Failed to connect to existing orchestrator");
            return false;
        }
    }

    /// <summary>
    /// Disposes the orchestrator client and cleans up resources
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Any exception escaping Dispose(true) is logged at Debug and swallowed, so Dispose
            // never throws to the caller.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error disposing Orchestrator");
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call returns immediately and repeats none of the teardown.
        if (_disposed)
            return;

        if (disposing)
        {
            _logger.LogInformation("Disposing OrchestratorClient");

            // Unsubscribe from process events first to prevent new events during disposal
            if (_processManager != null)
            {
                // Done first so that a crash raised during teardown cannot call into the
                // communicator after it is disposed below.
                _processManager.ProcessCrashed -= OnOrchestratorProcessCrashed;
            }

            // First, dispose health monitor to stop any ongoing health checks
            try
            {
                // Each dispose step has its own try, so a failure in one still lets the remaining
                // steps run.
                _healthMonitor?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing health monitor");
            }

            // Then dispose communicator to stop sending progress
            try
            {
                _communicator?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing communicator");
            }

            // Request orchestrator shutdown if we started it
            if (Interlocked.CompareExchange(ref _startedOrchestratorProcess, 0, 0) == 1)
            {
                try
                {
                    // Give the orchestrator time to shutdown gracefully
                    var shutdownTask = _processManager.RequestShutdownAsync(5000); // 5 second timeout
                    // Wait returns false on timeout. If the shutdown task faults, Wait throws an
                    // AggregateException, which the outer catch logs.
                    if (!shutdownTask.Wait(TimeSpan.FromSeconds(5)))
                    {
                        // If graceful shutdown fails, log warning.
                        _logger.LogWarning("Orchestrator shutdown timed out during dispose, forcing termination");
                        try
                        {
                            var killTask = _processManager.ForceKillOrchestratorAsync();
                            // If the kill does not finish within 2 seconds, the false result is
                            // ignored and disposal continues.
                            killTask.Wait(TimeSpan.FromSeconds(2));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to force kill orchestrator during dispose");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to shutdown orchestrator during dispose");
                }
            }

            // Finally, dispose process manager
            try
            {
                // Disposed last because the shutdown and kill requests above still go through it.
                _processManager?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disposing process manager");
            }
        }

        // Set even when disposing is false, marking the instance disposed on both paths.
        _disposed = true;
        _logger.LogInformation("OrchestratorClient disposed");
    }

    /// <summary>
    /// Returns true only when this call launched a new process and false when one already answered,
    /// so PrepareOrchestratorAsync can tell whether to set the started flag.
    /// </summary>
    private async Task<bool> EnsureOrchestratorRunningAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(OrchestratorClient));

        try
        {

            // Prepare health monitoring but don't start it yet until orchestrator is ready
            await _healthMonitor.PrepareForStartupAsync().ConfigureAwait(false);

            // Check if orchestrator is already running
            // If IsOrchestratorRunningAsync returns true, it means ping test detected a responsive orchestrator
            if (await _processManager.IsOrchestratorRunningAsync().ConfigureAwait(false))
            {
                _logger.LogInformation("Orchestrator process detected via ping and SI pipe is available");
                // False means this instance did not launch the process, so it will never be killed
                // on failure or shut down on dispose.
                return false;
            }

            // Start the orchestrator process
            _logger.LogInformation("Starting orchestrator process");
            await _processManager.EnsureOrchestratorRunningAsync(cancellationToken).ConfigureAwait(false);

            // Wait additional time for orchestrator to fully initialize after pipe server starts

            if (_configuration.StartupHealthCheckDelay > 0)
            {
                // A delay of zero or less skips the wait; cancelling the token during the wait
                // throws and reaches the general catch below.
                await Task.Delay(_configuration.StartupHealthCheckDelay, cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        catch (OrchestratorCommandLineTooLongException ex)
        {
            _logger.LogError(ex, "Failed to start orchestrator: Command line is too long", ex.Length);
            // Rethrown unchanged so the caller keeps the specific exception type.
            throw;
        }
        catch (OrchestratorException)
        {
            _logger.LogError("Failed to start orchestrator process");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error starting orchestrator");
            // Any other exception is wrapped in an OrchestratorException with OperationError,
            // which ExecuteAsync turns into a failed result.
            throw new OrchestratorException("Failed to start orchestrator", ex, InstallerExitCode.OperationError);
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(OrchestratorClient));

        try
        {

            // First, ensure the orchestrator is running
            await EnsureOrchestratorRunningAsync(cancellationToken).ConfigureAwait(false);

            // Then ensure we're connected to its pipe
            if (!_communicator.IsConnected)
            {
                _logger.LogInformation("Connecting to orchestrator pipe");
                await _communicator.ConnectAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Successfully connected to orchestrator");
            }
        }
        catch (OrchestratorException)
        {
            _logger.LogError("Failed to connect to orchestrator");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error connecting to orchestrator");
            // Non-orchestrator errors are wrapped the same way as in
            // EnsureOrchestratorRunningAsync, so callers catch one exception type.
            throw new OrchestratorException("Failed to connect to orchestrator", ex, InstallerExitCode.OperationError);
        }
    }

    /// <summary>
    /// Cleans up orchestrator process when operation fails, especially important for --own-orchestrator mode
    /// Only cleans up if we started the orchestrator in this session
    /// </summary>
    private async Task CleanupOrchestratorOnFailureAsync()
    {
        // Only cleanup if we actually started the orchestrator
        if (Interlocked.CompareExchange(ref _startedOrchestratorProcess, 0, 0) == 0)
        {
            _logger.LogDebug("Orchestrator was not started by this instance, skipping cleanup");
            return;
        }

        try
        {
            _logger.LogInformation("Cleaning up orchestrator after operation failure");

            // Stop health monitoring
            await _healthMonitor.StopMonitoringAsync(false).ConfigureAwait(false);

            // Force kill the orchestrator process
            await _processManager.ForceKillOrchestratorAsync().ConfigureAwait(false);

            _logger.LogInformation("Orchestrator process terminated during failure cleanup");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during orchestrator cleanup");
        }
        finally
        {
            Interlocked.Exchange(ref _startedOrchestratorProcess, 0);
        }
    }

    private void ValidateCommand(OrchestratorCommand command)
    {
        // The null check comes before the disposed check, so a null command on a disposed client
        // reports ArgumentNullException.
        if (command == null)
            throw new ArgumentNullException(nameof(command));
        if (_disposed)
            throw new ObjectDisposedException(nameof(OrchestratorClient));
    }

    private IDisposable CreateLoggingScope(OrchestratorCommand command)
    {
        return _logger.BeginScope(new Dictionary<string, object>
        {
            ["Action"] = command.Action.ToString(),
            ["ProductAccess"] = command.ProductAccess.ToString(),
            ["Mode"] = command.Mode.ToString()
        })!;
    }

    /// <summary>
    /// Health monitoring starts only when this call opens the connection; an already connected pipe
    /// leaves monitoring as it was.
    /// </summary>
    private async Task PrepareOrchestratorAsync(CancellationToken cancellationToken)
    {
        // Ensure orchestrator is running; mark that we started it (for cleanup purposes)
        if (await EnsureOrchestratorRunningAsync(cancellationToken).ConfigureAwait(false))
        {
            // Set only on a fresh launch, so an earlier value of 1 from this instance stays in
            // place when a later call reuses the running process.
            Interlocked.Exchange(ref _startedOrchestratorProcess, 1);
        }

        // Ensure we're connected
        if (!_communicator.IsConnected)
        {
            _logger.LogInformation("Connecting to orchestrator via Named Pipe");
            await _communicator.ConnectAsync(cancellationToken).ConfigureAwait(false);

            // Start continuous health monitoring after successful connection
            await _healthMonitor.StartMonitoringAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<OrchestratorResult> ExecuteCommandAsync(OrchestratorCommand command, CancellationToken cancellationToken)
    {
        // Generate unique operation ID for log tracking (short 8-char hex)
        var operationId = Guid.NewGuid().ToString("N")[..8];
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        _logger.LogInformation("[{OperationId}] Orchestrator verified running, sending command", operationId);

        // A per-command timeout overrides the configured default, for example a 30-second command
        // timeout replaces whatever DefaultTimeout holds.
        var timeout = command.Timeout ?? _configuration.DefaultTimeout;
        _logger.LogDebug("[{OperationId}] Sending command with timeout: {Timeout}", operationId, timeout);

        // Send command and wait for result
        var (receivedOperationId, result) = await _communicator.SendCommandAndWaitAsync(command, timeout, cancellationToken).ConfigureAwait(false);

        stopwatch.Stop();

        if (result == null)
        {
            _logger.LogError("[{OperationId}] Invalid response from orchestrator: Response is null", operationId);
            // ExecuteAsync catches this as InvalidOperationException and returns "Invalid
            // operation: Invalid response from orchestrator" with OperationError.
            throw new InvalidOperationException("Invalid response from orchestrator");
        }

        _logger.LogInformation(
            "[{OperationId}] Orchestrator operation completed: Success={Success}, ExitCode={ExitCode}, Duration={Duration}ms",
            operationId, result.IsSuccess, result.ResultCode, stopwatch.ElapsedMilliseconds);

        // Handle orchestrator connection lost - save failed status to registry
        if (result.ResultCode == InstallerExitCode.OrchestratorConnectionLost &&
            !string.IsNullOrWhiteSpace(command.ManagedProductsRegistryPath))
        {
            await HandleOrchestratorConnectionLostAsync(result, command, operationId).ConfigureAwait(false);
        }

        // Handle "product already installed" as success for UI when install command is executed
        if (result.ResultCode == InstallerExitCode.AlreadyInstalled &&
            (command.Action == RequestAction.Install || command.Action == RequestAction.Update))
        {
            _logger.LogWarning("[{OperationId}] Product already installed (ExitCode: 0x{ExitCode:X}) - overriding IsSuccess from {OldValue} to true for UI (Action: {Action})",
                operationId, (int)result.ResultCode, result.IsSuccess, command.Action);
            result.IsSuccess = true;
        }
        else if (!result.IsSuccess)
        {
            // The warning is written only when the exit code is known to the lookup; unknown
            // failure codes produce no extra log here.
            var exitCodeInfo = InstallerExitCodes.GetExitCodeInfo(result.ResultCode);
            if (exitCodeInfo is not null)
            {
                _logger.LogWarning(
                    "[{OperationId}] Operation failed with known exit code {ExitCode}: {Description}",
                    operationId, result.ResultCode, exitCodeInfo.GetUserMessage());
            }

            // Telemetry is recorded only for BlockedByAntivirus; other failure codes are just
            // returned.
            if (result.ResultCode == InstallerExitCode.BlockedByAntivirus)
            {
                RecordDownloadBlockedByAntivirusException(result, command);
            }
        }

        // Raised after the adjustments above, so subscribers see the overridden IsSuccess. It is
        // raised once per result, because the error paths build their own results.
        RaiseCompletionEvent(result, command.ProductAccess);
        return result;
    }

    private void RecordDownloadBlockedByAntivirusException(OrchestratorResult result, OrchestratorCommand command)
    {
        // Business rule capture when a download is blocked by security software
        KeyValuePair<string, string>[] tags =
        [
            new("module", "threat_protection"),
            new("Action", "download_blocked"),
        ];

        _telemetryService.RecordException(
            new InvalidOperationException($"{command.ProductAccess} download blocked by antivirus/security software: {result.ErrorMessage}"),
            tags);
    }

    private async Task HandleOrchestratorConnectionLostAsync(OrchestratorResult result, OrchestratorCommand command, string operationId)
    {
        try
        {
            // The fallback text is used when the orchestrator gave no error message.
            var failedStatus = new InstallationStatus
            {
                Status = InstallationStatusType.Failed,
                ExitCode = InstallerExitCode.OrchestratorConnectionLost,
                ErrorDetails = result.ErrorMessage ?? "Lost connection to orchestrator process",
                StatusTimestamp = DateTime.UtcNow
            };

            // Any failure here is caught and logged as a warning, so a registry problem never
            // changes the result returned to the caller.
            await _managedProductRegistry.SaveInstallationStatusAsync(command.ManagedProductsRegistryPath, failedStatus).ConfigureAwait(false);
            _logger.LogInformation("[{OperationId}] Saved failed status to registry after orchestrator connection lost for {ProductAccess}",
                operationId, command.ProductAccess);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{OperationId}] Failed to save connection lost status to registry for {ProductAccess}",
                operationId, command.ProductAccess);
        }
    }

    private async Task HandleAutoShutdownAsync()
    {
        // If orchestrator is in auto-shutdown mode, stop monitoring since it will exit
        if (_configuration.AutoShutdownAfterOperations)
        {
            _logger.LogInformation("Auto-shutdown is enabled, stopping health monitoring as orchestrator will exit");
            await _healthMonitor.StopMonitoringAsync(true).ConfigureAwait(false);
        }
    }

    private OrchestratorResult CreateMutexAlreadyAcquiredResult(DateTime startTime, OrchestratorCommand command)
    {
        _logger.LogWarning("Another orchestrator instance is already running - operation cannot proceed");

        // ExecutionTime spans from ExecuteAsync's start, including any startup and connection
        // attempts before the failure.
        var resultInfo = new OrchestratorResult
        {
            IsSuccess = false,
            ResultCode = InstallerExitCode.MutexAlreadyAcquired,
            ErrorMessage = "Another orchestrator instance is already running.",
            Details = string.Empty,
            ExecutionTime = DateTime.UtcNow - startTime
        };

        RaiseCompletionEvent(resultInfo, command.ProductAccess);
        return resultInfo;
    }

    private async Task<OrchestratorResult> CreateErrorResultAsync(Exception ex, string logMessage, InstallerExitCode exitCode, string errorMessage, DateTime startTime, OrchestratorCommand command)
    {
        _logger.LogError(ex, logMessage);

        // Cleanup orchestrator if we started it (especially important for --own-orchestrator mode)
        if (Interlocked.CompareExchange(ref _startedOrchestratorProcess, 0, 0) == 1)
        {
            try
            {
                await CleanupOrchestratorOnFailureAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, "Failed to cleanup orchestrator after error");
            }
        }

        var errorResult = new OrchestratorResult
        {
            IsSuccess = false,
            ResultCode = exitCode,
            ErrorMessage = errorMessage,
            Details = string.Empty,
            ExecutionTime = DateTime.UtcNow - startTime
        };

        // Raised after cleanup, so subscribers are notified only once the launched process has
        // been dealt with.
        RaiseCompletionEvent(errorResult, command.ProductAccess);
        return errorResult;
    }

    private void RaiseProgressEvent(ProductAccess productAccess, RequestAction action, OperationPhase phase, int? progressPercentage)
    {
        try
        {
            // Check if there are subscribers before invoking
            if (ProgressUpdated == null)
            {
                _logger.LogWarning("No subscribers for ProgressUpdated event, skipping invocation");
                return;
            }

            var handler = ProgressUpdated;
            // A percentage of 130 becomes 100, one of -5 becomes 0, and null stays null; the log
            // line below still shows the unclamped value.
            handler?.Invoke(this, new OrchestratorProgressEventArgs
            {
                ProductAccess = productAccess,
                Action = action,
                Phase = phase,
                ProgressPercentage = progressPercentage.HasValue
                    ? Math.Clamp(progressPercentage.Value, 0, 100)  // Extra resilience: ensure 0-100 range
                    : null,
                Timestamp = DateTime.UtcNow
            });

            // This runs only after every handler returns; an exception from a handler skips it and
            // is logged by the catch instead.
            _logger.LogInformation(
                $"ProgressUpdated event invoked for {productAccess} - Action: {action}, Phase: {phase}, Progress: {progressPercentage}%");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invoking ProgressUpdated event for {ProductAccess}", productAccess);
        }
    }

    private void OnOrchestratorProcessCrashed(object? sender, OrchestratorProcessCrashedEventArgs e)
    {
        _logger.LogError("Orchestrator process crashed (ExitCode: {ExitCode}) - failing all pending operations", e.ExitCode);

        // Immediately fail all pending operations instead of waiting for timeout
        _communicator.HandleOrchestratorCrash(e.ExitCode, e.CrashDetails);
    }

    private void RaiseCompletionEvent(OrchestratorResult result, ProductAccess productAccess)
    {
        try
        {
            // Exceptions from subscribers are caught and logged, so a faulty handler can neither
            // replace the returned result nor reach ExecuteAsync's catch clauses.
            OperationCompleted?.Invoke(this, new OrchestratorCompletionEventArgs
            {
                ProductAccess = productAccess,
                Success = result.IsSuccess,
                ErrorMessage = result.ErrorMessage,
                ExitCode = result.ResultCode,
                Timestamp = DateTime.UtcNow,
                Version = result.Version
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invoking OperationCompleted event for {ProductAccess}", productAccess);
        }
    }

    private void OnProgressReceived(OrchestratorProgressContext context)
    {
        // A missing context or a missing Progress payload is dropped with a warning, and no event
        // is raised.
        if (context == null || context.Progress == null)
        {
            _logger.LogWarning("Received null progress context");
            return;
        }

        try
        {
            // Raise progress event
            RaiseProgressEvent(context.ProductAccess, context.Action, context.Progress.Phase, context.Progress.ProgressPercentage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing progress for {ProductAccess}", context.ProductAccess);
        }
    }
}
