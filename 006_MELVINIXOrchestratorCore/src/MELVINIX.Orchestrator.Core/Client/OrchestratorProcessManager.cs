/*
 * Starts, probes, stops and force-kills a separate orchestrator executable, and raises an event
 * when it exits abnormally. EnsureOrchestratorRunningAsync asks the health monitor and the process
 * table what state the orchestrator is in. It then reuses it, kills every process with its name
 * and launches a new one, or just launches one. A launch waits two seconds, checks for an early
 * exit, then polls the named pipe with heartbeat commands until one is answered.
 * RequestShutdownAsync sends a shutdown command over the same pipe, waits for all processes with
 * the executable's name to exit and kills them if they don't. The one field holding the started
 * process is shared by the exit handler, the crash-detail builder and cleanup, and a volatile flag
 * set by shutdown requests tells the exit handler whether a non-Success exit counts as a crash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Installation;
using MELVINIX.Orchestrator.Core.Enums;
using MELVINIX.Orchestrator.Core.Exceptions;
using MELVINIX.Orchestrator.Core.Helpers;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Events;

namespace MELVINIX.Orchestrator.Core.Client
{
    /// <summary>
    /// Manages the lifecycle of the Orchestrator process
    /// </summary>
    public class OrchestratorProcessManager
    {
        /// <summary>
        /// Both pipe connections in this class, the shutdown request and the readiness probe, use
        /// this name, so the orchestrator must serve a pipe under it.
        /// </summary>
        private const string PipeName = "CyviNor-VPN-Orchestrator";

        private readonly ILogger _logger;
        private readonly ILoggerProvider _loggerProvider;
        private readonly OrchestratorConfiguration _configuration;
        private readonly OrchestratorHealthMonitor _healthMonitor;

        /// <summary>
        /// Holds only the process this instance launched; shutdown waits and kills instead find
        /// processes by executable name, so they also reach instances started elsewhere.
        /// </summary>
        private Process? _orchestratorProcess;
        /// <summary>
        /// Written on the caller's thread and read in the Exited handler, which runs on another
        /// thread, hence volatile; while true, any exit is logged as expected and raises no crash
        /// event.
        /// </summary>
        private volatile bool _isExpectedShutdown = false;

        public OrchestratorProcessManager(
            ILoggerProvider loggerProvider,
            OrchestratorConfiguration configuration,
            OrchestratorHealthMonitor healthMonitor)
        {
            _loggerProvider = loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider));
            // The category name is fixed here rather than taken from the type, so log filters must
            // use this exact string.
            _logger = _loggerProvider.CreateLogger("OrchestratorProcessManager");
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _healthMonitor = healthMonitor ?? throw new ArgumentNullException(nameof(healthMonitor));
        }

        /// <summary>
        /// Event raised when the orchestrator process crashes
        /// </summary>
        public event EventHandler<OrchestratorProcessCrashedEventArgs>? ProcessCrashed;

        /// <summary>
        /// Ensures an orchestrator process is running, reusing existing if available
        /// </summary>
        public async Task EnsureOrchestratorRunningAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Ensuring orchestrator process is running");

            // Check if orchestrator is already running and responsive
            var existingStatus = await CheckExistingOrchestratorAsync(cancellationToken).ConfigureAwait(false);

            // Running returns without touching processes; Unresponsive kills by name first so the
            // new instance does not collide with the stuck one.
            switch (existingStatus)
            {
                case OrchestratorStatus.Running:
                    _logger.LogInformation("Orchestrator already running and responsive - reusing existing instance");
                    return;

                case OrchestratorStatus.Unresponsive:
                    _logger.LogWarning("Orchestrator exists but unresponsive - killing and restarting");
                    await KillExistingOrchestratorProcessesAsync().ConfigureAwait(false);
                    await StartNewOrchestratorAsync(cancellationToken).ConfigureAwait(false);
                    break;

                case OrchestratorStatus.NotRunning:
                    _logger.LogInformation("No orchestrator running - starting new instance");
                    await StartNewOrchestratorAsync(cancellationToken).ConfigureAwait(false);
                    break;

                // Reached for Unknown, which the status check returns when it throws; no kill
                // happens here, so a live but unhealthy instance can make the new launch exit with
                // the mutex error.
                default:
                    _logger.LogWarning("Orchestrator status {Status} - attempting to start new instance", existingStatus);
                    await StartNewOrchestratorAsync(cancellationToken).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Requests graceful shutdown of orchestrator (sends pipe command, waits for process exit)
        /// </summary>
        public async Task<bool> RequestShutdownAsync(int timeoutMs = 0, CancellationToken cancellationToken = default)
        {
            // Zero or negative means the default of 30000 ms, e.g. RequestShutdownAsync() waits up
            // to 30 seconds for exit.
            if (timeoutMs <= 0)
                timeoutMs = 30000;

            _logger.LogInformation("VPN app sending shutdown request to orchestrator (Timeout: {TimeoutMs}ms)", timeoutMs);
            // Set before any pipe work so that the exit triggered by the command, or by the
            // fallback kills below, is not reported through ProcessCrashed.
            _isExpectedShutdown = true; // Mark that we're requesting shutdown

            try
            {
                // A fresh client per request; the using declaration disposes it on every return
                // path, including the catch.
                using var pipeClient = new NamedPipeClient(
                    PipeName,
                    _loggerProvider,
                    30000,
                    3,
                    1000,
                    4096,
                    "\n");

                // Connect failures and cancellation land in the catch below, which force-kills
                // instead of returning quietly.
                await pipeClient.ConnectAsync(5000, cancellationToken: cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("VPN app connected to orchestrator pipe - sending shutdown command");

                // Send shutdown command
                var shutdownPayload = new OrchestratorCommand
                {
                    Action = RequestAction.Shutdown
                };

                var shutdownMessage = PipeMessageFactory.CreateCommand(Guid.NewGuid().ToString(), shutdownPayload);
                var response = await pipeClient.SendMessageAndWaitForResponseAsync(shutdownMessage, cancellationToken: cancellationToken).ConfigureAwait(false);

                // Any reply type other than Response is treated as a refusal and leaves the
                // orchestrator running, returning false without a kill.
                if (response.MessageType == MessageType.Response)
                {
                    _logger.LogInformation("Orchestrator acknowledged shutdown request");

                    // Wait for process to actually exit
                    var shutdownSuccess = await WaitForProcessExitAsync(timeoutMs, cancellationToken).ConfigureAwait(false);

                    // The wait covers every process with the executable's name, not only the one
                    // this instance started.
                    if (shutdownSuccess)
                    {
                        _logger.LogInformation("Orchestrator shut down successfully");
                        return true;
                    }
                    else
                    {
                        // A late exit still ends in termination, but the call reports false so
                        // callers can tell it was not graceful.
                        _logger.LogWarning("Orchestrator did not exit within timeout - forcing termination");
                        await KillExistingOrchestratorProcessesAsync().ConfigureAwait(false);
                        return false;
                    }
                }
                else
                {
                    _logger.LogWarning("Orchestrator refused shutdown request: {Response}", response.Payload);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation, ends in a force-kill by name, so after
                // this method returns false the orchestrator is normally gone.
                _logger.LogError(ex, "Failed to request orchestrator shutdown");
                // Force kill as fallback
                await KillExistingOrchestratorProcessesAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Checks if orchestrator process is currently running
        /// </summary>
        public async Task<bool> IsOrchestratorRunningAsync()
        {
            // The process lookup runs on the thread pool; a thrown error is logged and reported as
            // false, so false means either not found or the check failed.
            return await Task.Run(() =>
            {
                try
                {
                    var isRunning = ProcessUtils.IsProcessRunning(_configuration.ExecutableName);
                    _logger.LogDebug("Orchestrator process check: {ExecutableName} - Running: {IsRunning}",
                        _configuration.ExecutableName, isRunning);
                    return isRunning;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to check if orchestrator process is running");
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Force kills all orchestrator processes immediately
        /// </summary>
        public async Task ForceKillOrchestratorAsync()
        {
            _logger.LogInformation("Force killing orchestrator processes requested");
            await KillExistingOrchestratorProcessesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes resources and cleans up monitoring
        /// </summary>
        public void Dispose()
        {
            // Only detaches the Exited handler and releases the handle; the orchestrator process
            // itself keeps running. The handler is removed first so it cannot fire against a
            // disposed object.
            try
            {
                if (_orchestratorProcess != null)
                {
                    _orchestratorProcess.Exited -= OnOrchestratorProcessExited;
                    _orchestratorProcess.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing orchestrator process");
            }
        }

        #region Private Methods

        /// <summary>
        /// Checks if an orchestrator is already running and responsive
        /// </summary>
        private async Task<OrchestratorStatus> CheckExistingOrchestratorAsync(CancellationToken cancellationToken)
        {
            // The health monitor is consulted first; only when it reports unhealthy does process
            // presence decide between Unresponsive and NotRunning.
            try
            {
                // First, check if health monitor thinks it's healthy
                var isHealthy = await _healthMonitor.CheckHealthAsync(cancellationToken).ConfigureAwait(false);
                if (isHealthy)
                {
                    return OrchestratorStatus.Running;
                }

                // Check if process is running at all
                var processRunning = await Task.Run(() =>
                    ProcessUtils.IsProcessRunning(_configuration.ExecutableName)).ConfigureAwait(false);

                // A process found by name but failing the health check counts as Unresponsive,
                // which makes the caller kill it before starting another.
                return processRunning ? OrchestratorStatus.Unresponsive : OrchestratorStatus.NotRunning;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking existing orchestrator status");
                // Any exception during either check collapses to Unknown instead of propagating.
                return OrchestratorStatus.Unknown;
            }
        }

        /// <summary>
        /// Starts a new orchestrator process
        /// </summary>
        private async Task StartNewOrchestratorAsync(CancellationToken cancellationToken)
        {
            // The launched process is stored before its readiness is known; every failure path
            // except the file-not-found one releases it via CleanupFailedProcess.
            try
            {
                // Validate paths
                var executablePath = GetOrchestratorExecutablePath();
                _logger.LogInformation("Starting new orchestrator process: {ExecutablePath}", executablePath);

                // Build command line arguments
                var arguments = new List<string>();

                // Add logging arguments
                if (!string.IsNullOrWhiteSpace(_configuration.LogDirectory))
                {
                    // The directory is escaped and wrapped in quotes so spaces and a trailing
                    // backslash survive parsing as one value.
                    arguments.Add($"--log-path \"{EscapeArgument(_configuration.LogDirectory)}\"");
                }
                else
                {
                    _logger.LogWarning("LogDirectory is empty - orchestrator will use default temp path for logs, which may cause issues if directory creation fails");
                }

                if (_configuration.AutoShutdownAfterOperations)
                {
                    // The bool is formatted into the text, so when enabled this adds
                    // --auto-shutdown "True"; when disabled the flag is omitted entirely.
                    arguments.Add($"--auto-shutdown \"{_configuration.AutoShutdownAfterOperations}\"");
                }

                // Add verbosity setting based on log level
                if (!string.IsNullOrWhiteSpace(_configuration.LogLevel))
                {
                    arguments.Add($"--log-level \"{EscapeArgument(_configuration.LogLevel)}\"");
                }

                // Add app name for isolation
                if (!string.IsNullOrWhiteSpace(_configuration.AppName))
                {
                    arguments.Add($"--app-name \"{EscapeArgument(_configuration.AppName)}\"");
                }

                // Log the arguments for debugging
                var argumentsString = arguments.Count > 0 ? string.Join(" ", arguments) : string.Empty;
                // With none of the optional settings present, the string is empty and the process
                // starts with no arguments.
                if (!string.IsNullOrEmpty(argumentsString))
                {
                    _logger.LogInformation("Starting orchestrator with arguments: {Arguments}", argumentsString);
                }
                else
                {
                    _logger.LogWarning("Starting orchestrator with no arguments");
                }

                // Launched elevated with the executable's own folder as working directory, so
                // relative paths inside the orchestrator resolve next to it.
                _orchestratorProcess = ProcessUtils.CreateProcess(
                    executablePath,
                    argumentsString,
                    useShellExecute: false,
                    createNoWindow: false,
                    redirectOutput: true,
                    workingDirectory: Path.GetDirectoryName(executablePath)!,
                    runAsAdmin: true);


                // Must be set before Start, because StartInfo is read only at launch.
                _orchestratorProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Start the process
                _orchestratorProcess.Start();

                // Check if process was actually assigned properly
                if (_orchestratorProcess == null)
                {
                    throw new InvalidOperationException("Failed to start orchestrator process");
                }


                _logger.LogInformation("Orchestrator process started with PID: {ProcessId}",
                    _orchestratorProcess.Id);

                // With auto-shutdown enabled, the flag keeps whatever value it had, so a pending
                // shutdown request still marks the next exit as expected.
                if (!_configuration.AutoShutdownAfterOperations)
                {
                    _isExpectedShutdown = false; // Reset flag only if not auto-shutdown
                }

                // Monitor process exit events
                _orchestratorProcess.EnableRaisingEvents = true;
                // Lets the handler report exits that happen any time after startup, not only
                // during the checks below.
                _orchestratorProcess.Exited += OnOrchestratorProcessExited;

                // Give process a moment to initialize or crash
                await Task.Delay(2000, cancellationToken).ConfigureAwait(false);

                // Check if process exited immediately (crashed during startup)
                if (_orchestratorProcess.HasExited)
                {
                    // The raw exit code is mapped to InstallerExitCode so it can be compared with
                    // the mutex code and carried in the exception.
                    var exitCode = InstallerExitCodes.ToExitCode(_orchestratorProcess.ExitCode);
                    var crashDetails = GetProcessCrashDetails();

                    // Check if this is mutex error exit code
                    if (exitCode == InstallerExitCode.MutexAlreadyAcquired)
                    {
                        throw new OrchestratorException(
                            "Orchestrator mutex already acquired. Another instance is already running.",
                            OrchestratorStatus.MutexAlreadyAcquired,
                            exitCode);
                    }

                    // This exception reaches the general catch below, which kills and releases the
                    // process before rethrowing it.
                    throw new InvalidOperationException($"Orchestrator process crashed on startup (Exit Code: {exitCode})\n{crashDetails}");
                }

                // Wait a bit more to ensure process is stable, but don't connect to pipe yet
                // The communication manager will handle the actual connection
                await WaitForOrchestratorInitializationAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Mapped to AccessDenied, with the started process, if any, cleaned up before the
                // translated exception is thrown.
                _logger.LogError(ex, "Access denied when starting orchestrator - possibly blocked by antivirus");
                CleanupFailedProcess();
                throw new OrchestratorException(
                    "Failed to start orchestrator: Access denied. The orchestrator executable may be blocked by antivirus software.",
                    OrchestratorStatus.AccessDenied,
                    ex,
                    InstallerExitCode.AccessDenied);
            }
            catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 5) // ERROR_ACCESS_DENIED
            {
                _logger.LogError(win32Ex, "Win32 access denied when starting orchestrator - likely blocked by antivirus");
                // Same cleanup as the access case above but reported as BlockedByAntivirus,
                // keeping Win32 error 5 separate from managed access errors.
                CleanupFailedProcess();
                throw new OrchestratorException(
                    "Failed to start orchestrator: Access denied (Win32). The orchestrator executable is likely blocked by security software.",
                    OrchestratorStatus.BlockedByAntivirus,
                    win32Ex,
                    InstallerExitCode.BlockedByAntivirus);
            }
            catch (FileNotFoundException fnfEx)
            {
                // Check if file actually exists
                var executablePath = GetOrchestratorExecutablePath();
                // The path is rebuilt and checked again: a file that is now missing maps to
                // FileQuarantined, while a present one means the error came from elsewhere.
                if (!File.Exists(executablePath))
                {
                    _logger.LogError(fnfEx, "Orchestrator executable disappeared - likely quarantined by antivirus");
                    throw new OrchestratorException(
                        "Failed to start orchestrator: The executable file was not found. It may have been quarantined by antivirus software.",
                        OrchestratorStatus.FileQuarantined,
                        fnfEx,
                        InstallerExitCode.FileQuarantined);
                }
                else
                {
                    _logger.LogError(fnfEx, "File not found error despite file existing");
                    // A bare throw rethrows with the original stack trace; no process cleanup is
                    // done in this branch.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as the startup-crash, initialization-crash or timeout
                // exceptions thrown above, is logged, the process is killed if alive and released,
                // and the exception is rethrown unchanged.
                _logger.LogError(ex, "Failed to start orchestrator process");
                CleanupFailedProcess();
                throw;
            }
        }

        /// <summary>
        /// Escapes a value so it stays a single quoted command line argument
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Embedded quotes are backslash-escaped, e.g. a"b becomes a\"b, so they don't end the
            // surrounding quoted argument.
            var escaped = value.Replace("\"", "\\\"");
            // Counts backslashes at the very end, e.g. C:\logs\ gives 1.
            var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
            // Doubles the trailing run so the closing quote added by the caller is not escaped:
            // C:\logs\ becomes C:\logs\\, which inside quotes parses back to C:\logs\.
            return escaped + new string('\\', trailingBackslashes);
        }

        /// <summary>
        /// Waits for orchestrator to initialize without connecting to pipe (let communication manager handle connection)
        /// </summary>
        private async Task WaitForOrchestratorInitializationAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Waiting for orchestrator to initialize");

            // The timeout message reports 10 × 3000 / 1000 = 30 seconds; the delay runs 9 times,
            // and each attempt adds its own connect and reply time.
            const int maxAttempts = 10;
            const int delayBetweenAttempts = 3000; // 3 seconds

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Check if process is still running
                if (_orchestratorProcess?.HasExited == true)
                {
                    // Checked at the start of every attempt so a crash ends the wait at once
                    // instead of using up all attempts.
                    await ThrowwithCrashDetails(cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    // Try a quick connection test to see if orchestrator is ready
                    using var pipeClient = new NamedPipeClient(
                        PipeName,
                        _loggerProvider,
                        30000,
                        3,
                        1000,
                        4096,
                        "\n");

                    // Each attempt uses a fresh client and a 2000 ms connect timeout; a failed
                    // connect is caught below and counts as not ready.
                    await pipeClient.ConnectAsync(2000, 1, cancellationToken).ConfigureAwait(false);

                    // Send a simple ping to verify orchestrator is ready
                    var heartbeatCommand = new OrchestratorCommand { Action = RequestAction.Heartbeat };
                    var heartbeatMessage = PipeMessageFactory.CreateCommand(Guid.NewGuid().ToString(), heartbeatCommand);
                    var response = await pipeClient.SendMessageAndWaitForResponseAsync(heartbeatMessage, cancellationToken: cancellationToken).ConfigureAwait(false);

                    // Success needs a Response reply to the heartbeat; the connection is then
                    // closed so another component can open its own.
                    if (response.MessageType == MessageType.Response)
                    {
                        _logger.LogInformation("Orchestrator initialized successfully after {Attempts} attempts", attempt);
                        return; // Success - let communication manager connect
                    }
                }
                catch (Exception ex)
                {
                    // Connect, send and reply errors are all treated alike: logged at debug level,
                    // followed by the delay and the next attempt.
                    _logger.LogDebug(ex, "Orchestrator not ready yet (attempt {Attempt}/{MaxAttempts})", attempt, maxAttempts);
                }

                // Wait before next attempt (except on last attempt)
                if (attempt < maxAttempts)
                {
                    await Task.Delay(delayBetweenAttempts, cancellationToken).ConfigureAwait(false);
                }
            }

            // Final check for crash before giving up
            if (_orchestratorProcess?.HasExited == true)
            {
                // A crash after the final attempt is reported as a crash rather than as a timeout.
                await ThrowwithCrashDetails(cancellationToken).ConfigureAwait(false);
            }

            // Reached when no attempt got a Response and the process is still alive; the general
            // catch in StartNewOrchestratorAsync then kills it.
            throw new TimeoutException($"Orchestrator did not initialize within {maxAttempts * delayBetweenAttempts / 1000} seconds");
        }

        private Task ThrowwithCrashDetails(CancellationToken cancellationToken)
        {
            // Throws as soon as it is called, so no task is ever returned and the await at the
            // call site just passes the exception on; the exit code is readable because callers
            // check HasExited first.
            throw new InvalidOperationException(
               $"Orchestrator process crashed during initialization (Exit Code: {_orchestratorProcess!.ExitCode})\n" +
               $"Check orchestrator log file for crash details.");
        }

        /// <summary>
        /// Kills any existing orchestrator processes
        /// </summary>
        private async Task KillExistingOrchestratorProcessesAsync()
        {
            try
            {
                // Finds processes by name, so every instance with this executable name is killed,
                // not just the one launched here.
                var processes = Process.GetProcessesByName(GetOrchestratorProcessName());

                if (processes.Length == 0)
                {
                    _logger.LogInformation("No orchestrator processes found to kill");
                    return;
                }

                _logger.LogInformation("Found {Count} orchestrator processes to terminate", processes.Length);

                foreach (var process in processes)
                {
                    // Each process is handled on its own: a failed kill is logged and the loop
                    // moves on to the rest.
                    try
                    {
                        _logger.LogInformation("Terminating orchestrator process PID: {ProcessId}", process.Id);
                        process.Kill();
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        _logger.LogInformation("Orchestrator process PID: {ProcessId} terminated successfully", process.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to terminate orchestrator process PID: {ProcessId}", process.Id);
                    }
                    finally
                    {
                        // Every handle from the lookup is released, whether or not the kill
                        // worked.
                        process.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors from the lookup are logged and swallowed, so callers never see this
                // method throw.
                _logger.LogError(ex, "Error killing orchestrator processes");
            }
        }

        /// <summary>
        /// Waits for orchestrator process to exit
        /// </summary>
        private async Task<bool> WaitForProcessExitAsync(int timeoutMs, CancellationToken cancellationToken)
        {
            try
            {
                // An empty result counts as success, so calling this when nothing is running
                // returns true at once.
                var processes = Process.GetProcessesByName(GetOrchestratorProcessName());

                if (processes.Length == 0)
                {
                    return true; // No processes found, already exited
                }

                // The linked token cancels on whichever comes first, the timeout or the caller's
                // token.
                using var cts = new CancellationTokenSource(timeoutMs);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);

                // All exits are awaited together, so the result is true only if every matching
                // process exits in time.
                var exitTasks = processes.Select(p => p.WaitForExitAsync(linkedCts.Token)).ToArray();
                await Task.WhenAll(exitTasks).ConfigureAwait(false);

                foreach (var process in processes)
                {
                    process.Dispose();
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // A timeout and a caller cancellation look the same here: both return false, and
                // RequestShutdownAsync then force-kills.
                return false; // Timed out or cancelled
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error waiting for orchestrator process exit");
                return false;
            }
        }

        /// <summary>
        /// Gets the full path to orchestrator executable
        /// </summary>
        private string GetOrchestratorExecutablePath()
        {
            // The executable sits in a subfolder named by AppfolderName next to the running
            // assembly, e.g. <dir>\<AppfolderName>\<ExecutableName>.
            var executingDirectory = PathHelper.GetExecutingAssemblyDirectorySingleFileSafe();
            return Path.Combine(executingDirectory, _configuration.AppfolderName, _configuration.ExecutableName);
        }

        /// <summary>
        /// Gets the orchestrator process name without extension
        /// </summary>
        private string GetOrchestratorProcessName()
        {
            // Process lookup by name expects no extension, e.g. orch.exe becomes orch.
            return Path.GetFileNameWithoutExtension(_configuration.ExecutableName);
        }

        /// <summary>
        /// Cleans up failed process startup
        /// </summary>
        private void CleanupFailedProcess()
        {
            // Leaves the field null afterwards, so the Exited handler and crash-detail code see no
            // process; any error is only debug-logged so the original exception is what the caller
            // receives.
            if (_orchestratorProcess != null)
            {
                try
                {
                    if (!_orchestratorProcess.HasExited)
                    {
                        _logger.LogDebug("Killing orchestrator process due to startup failure");
                        _orchestratorProcess.Kill();
                    }
                    _orchestratorProcess.Dispose();
                    _orchestratorProcess = null;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error cleaning up failed orchestrator process");
                }
            }
        }

        /// <summary>
        /// Handles orchestrator process exit events
        /// </summary>
        private void OnOrchestratorProcessExited(object? sender, EventArgs e)
        {
            // Reads the field, not sender; if cleanup has already set it to null, the exit is
            // ignored.
            var process = _orchestratorProcess;
            if (process != null)
            {
                try
                {
                    var exitCode = InstallerExitCodes.ToExitCode(process.ExitCode);
                    var processId = process.Id;

                    _logger.LogInformation("Orchestrator process exited as expected (PID: {ProcessId}, Original Exit Code: {ExitCode})", processId, process.ExitCode);

                    // An exit counts as a crash only when the mapped code is not Success and no
                    // shutdown was requested.
                    if (exitCode == InstallerExitCode.Success || _isExpectedShutdown)
                    {
                        _logger.LogInformation("Orchestrator process exited as expected (PID: {ProcessId}, Exit Code: {ExitCode})", processId, exitCode);
                    }
                    else
                    {
                        _logger.LogError("Orchestrator process exited unexpectedly (PID: {ProcessId}, Exit Code: {ExitCode})", processId, exitCode);

                        OnProcessCrashed();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error handling orchestrator process exit");
                }

                // Cleared after every handled exit so a later, unrequested exit is judged on its
                // exit code alone.
                _isExpectedShutdown = false; // Reset flag after exit
            }
        }

        /// <summary>
        /// Handles orchestrator process crashes and exits
        /// </summary>
        private void OnProcessCrashed()
        {
            // Called only from the exit handler after its null check, so the process has exited
            // and its exit code is readable.
            var crashDetails = GetProcessCrashDetails();
            var exitCode = InstallerExitCodes.ToExitCode(_orchestratorProcess!.ExitCode);

            _logger.LogError("Orchestrator crash detected, details:\n{CrashDetails}", crashDetails);

            // Subscribers run synchronously on the exit handler's thread; anything they throw is
            // caught and logged as a warning by that handler.
            ProcessCrashed?.Invoke(this, new OrchestratorProcessCrashedEventArgs
            {
                ExitCode = exitCode,
                CrashDetails = crashDetails
            });
        }

        /// <summary>
        /// Gets detailed information about process crash
        /// </summary>
        private string GetProcessCrashDetails()
        {
            // Callers reach here only after HasExited or the Exited event, which ExitCode and
            // ExitTime require.
            if (_orchestratorProcess == null)
            {
                return "Process reference is null";
            }

            var details = new System.Text.StringBuilder();

            // One line per fact, e.g. Process ID, Exit Code and Exit Time, plus total runtime as a
            // time span where the start time can be read.
            details.AppendLine($"Process ID: {_orchestratorProcess.Id}");
            details.AppendLine($"Exit Code: {_orchestratorProcess.ExitCode}");
            details.AppendLine($"Exit Time: {_orchestratorProcess.ExitTime:yyyy-MM-dd HH:mm:ss}");
            if (OperatingSystem.IsWindows()) // an exited process's start time is only readable on Windows
            {
                details.AppendLine($"Total Runtime: {_orchestratorProcess.ExitTime - _orchestratorProcess.StartTime}");
            }
            details.AppendLine("Note: Output redirection disabled - check orchestrator log file for detailed crash information");

            return details.ToString();
        }

        #endregion
    }
}
