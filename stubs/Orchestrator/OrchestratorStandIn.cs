// Stand-in for the orchestrator executable (CyviNor.Orchestrator.exe): answers what OrchestratorPipeCommunicator sends
// and records product state instead of running installers.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Enums;
using MELVINIX.Orchestrator.Core.Helpers;
using MELVINIX.Orchestrator.Core.Models;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Orchestrator;

/// <summary>
/// Handles the commands received on the orchestrator pipe: heartbeat, install, update, uninstall
/// (acknowledgement, progress, then the result), status, list, cancel and shutdown.
/// One product operation runs at a time.
/// </summary>
public class OrchestratorStandIn
{
    private static readonly TimeSpan StepDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan IdleShutdownDelay = TimeSpan.FromSeconds(2);
    private static readonly Regex VersionPattern = new(@"\d+(\.\d+){1,3}");

    private readonly StandInPipeServer _server;
    private readonly ProductStateStore _store;
    private readonly bool _autoShutdown;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, OperationStatus> _operations = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();
    private readonly TaskCompletionSource _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _operationLock = new();
    private int _operationGeneration;
    private bool _exiting;

    public OrchestratorStandIn(StandInPipeServer server, ProductStateStore store, bool autoShutdown, ILoggerProvider loggerProvider)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _autoShutdown = autoShutdown;
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider))).CreateLogger(nameof(OrchestratorStandIn));
        _server.MessageReceived += OnMessageReceived;
    }

    /// <summary>
    /// Completes when the orchestrator should exit (shutdown request, or idle after operations with auto-shutdown)
    /// </summary>
    public Task Completion => _exit.Task;

    public void RequestExit(string reason)
    {
        lock (_operationLock)
        {
            _exiting = true;
        }

        foreach (var cts in _running.Values)
        {
            cts.Cancel();
        }

        _logger.LogInformation("Orchestrator exiting: {Reason}", reason);
        _exit.TrySetResult();
    }

    private void OnMessageReceived(object? sender, PipeMessage message)
    {
        // Long operations must not hold up heartbeats, status, list or cancel requests
        _ = Task.Run(() => HandleMessageAsync(message));
    }

    private async Task HandleMessageAsync(PipeMessage message)
    {
        try
        {
            var command = message.MessageType == MessageType.Request
                ? message.Payload.DeserializeOrDefault<OrchestratorCommand>()
                : null;

            if (command == null)
            {
                await AcknowledgeAsync(message, AckStatus.InvalidRequest, "Expected a command request").ConfigureAwait(false);
                return;
            }

            _logger.LogInformation("Received {Action} (Operation: {OperationId})", command.Action, message.OperationId);

            switch (command.Action)
            {
                case RequestAction.Heartbeat:
                    await RespondAsync(message, Success("Alive")).ConfigureAwait(false);
                    break;

                case RequestAction.Install:
                case RequestAction.Update:
                case RequestAction.Uninstall:
                    await RunOperationAsync(message, command).ConfigureAwait(false);
                    break;

                case RequestAction.GetStatus:
                    await RespondAsync(message, GetStatus(command)).ConfigureAwait(false);
                    break;

                case RequestAction.ListOperations:
                    var operations = _operations.Values.OrderBy(o => o.StartTime).ToList();
                    await RespondAsync(message, Success(JsonHelper.Serialize(operations))).ConfigureAwait(false);
                    break;

                case RequestAction.CancelOperation:
                    await RespondAsync(message, Cancel(command)).ConfigureAwait(false);
                    break;

                case RequestAction.Shutdown:
                    await RespondAsync(message, Success("Shutting down")).ConfigureAwait(false);
                    RequestExit("shutdown requested");
                    break;

                default:
                    await AcknowledgeAsync(message, AckStatus.UnknownCommand, $"Unknown command {command.Action}").ConfigureAwait(false);
                    await RespondAsync(message, Failure(InstallerExitCode.InvalidArguments, $"Unknown command {command.Action}")).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling {MessageType} message (Operation: {OperationId})", message.MessageType, message.OperationId);
        }
    }

    private async Task RunOperationAsync(PipeMessage message, OrchestratorCommand command)
    {
        var operationId = message.OperationId;
        var entitlement = GetEntitlement(command);
        string? rejection = null;
        var cts = new CancellationTokenSource();

        lock (_operationLock)
        {
            if (_exiting)
            {
                rejection = "The orchestrator is shutting down";
            }
            else if (!_running.IsEmpty)
            {
                rejection = "Another operation is in progress";
            }
            else
            {
                _running[operationId] = cts;
                _operationGeneration++;
            }
        }

        if (rejection != null)
        {
            cts.Dispose();
            await AcknowledgeAsync(message, AckStatus.Error, rejection).ConfigureAwait(false);
            await RespondAsync(message, Failure(InstallerExitCode.InstallationAlreadyRunning, rejection)).ConfigureAwait(false);
            return;
        }

        _operations[operationId] = new OperationStatus
        {
            OperationId = operationId,
            Action = Enum.Parse<OrchestratorAction>(command.Action.ToString()),
            ProductName = command.ProductAccess.ToString(),
            CurrentPhase = OperationPhase.Starting,
            Details = $"{command.Action} {entitlement} accepted"
        };

        await AcknowledgeAsync(message, AckStatus.Success, $"{command.Action} {entitlement} accepted").ConfigureAwait(false);

        var startTime = DateTime.UtcNow;
        OrchestratorResult result;
        try
        {
            result = await ExecuteAsync(operationId, command, entitlement, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            result = Failure(InstallerExitCode.OperationCancelled, $"{command.Action} of {entitlement} was cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Action} of {Entitlement} failed", command.Action, entitlement);
            result = Failure(command.Action == RequestAction.Uninstall
                ? InstallerExitCode.UninstallationException
                : InstallerExitCode.InstallationException, ex.Message);
        }
        finally
        {
            _running.TryRemove(operationId, out _);
            cts.Dispose();
        }

        result.ExecutionTime = DateTime.UtcNow - startTime;
        _operations[operationId] = _operations[operationId].WithCompletion(result.IsSuccess, result.ErrorMessage);

        _logger.LogInformation("{Action} of {Entitlement} finished: Success={Success}, ResultCode={ResultCode}",
            command.Action, entitlement, result.IsSuccess, result.ResultCode);
        await SendAsync(PipeMessageFactory.CreateResult(operationId, message.CorrelationId, result)).ConfigureAwait(false);

        ScheduleAutoShutdown();
    }

    /// <summary>
    /// Walks the phases of the operation and records the product state the installer would leave behind
    /// </summary>
    private async Task<OrchestratorResult> ExecuteAsync(string operationId, OrchestratorCommand command, string entitlement,
        CancellationToken cancellationToken)
    {
        var installed = _store.Get(entitlement);
        await ReportAsync(operationId, OperationPhase.Starting, 0, $"Preparing {command.Action} of {entitlement}", cancellationToken).ConfigureAwait(false);

        if (command.Action == RequestAction.Uninstall)
        {
            if (installed == null)
            {
                return Failure(InstallerExitCode.NoUninstallerFound, $"{entitlement} is not installed");
            }

            foreach (var percentage in new[] { 30, 60, 90 })
            {
                await ReportAsync(operationId, OperationPhase.Uninstalling, percentage, $"Removing {entitlement}", cancellationToken).ConfigureAwait(false);
            }

            await ReportAsync(operationId, OperationPhase.Finalizing, 95, "Removing product registration", cancellationToken).ConfigureAwait(false);
            _store.Remove(entitlement);
            await ReportAsync(operationId, OperationPhase.Completed, 100, $"{entitlement} uninstalled", cancellationToken).ConfigureAwait(false);

            var uninstalled = Success($"{entitlement} {installed.Version} uninstalled");
            uninstalled.Version = installed.Version;
            return uninstalled;
        }

        if (command.Action == RequestAction.Install && installed != null)
        {
            return Failure(InstallerExitCode.AlreadyInstalled, $"{entitlement} {installed.Version} is already installed");
        }

        if (string.IsNullOrWhiteSpace(command.FileName))
        {
            return Failure(InstallerExitCode.MissingParameters, "No installer file name was given");
        }

        foreach (var percentage in new[] { 10, 30, 50 })
        {
            await ReportAsync(operationId, OperationPhase.Downloading, percentage, $"Downloading {command.FileName}", cancellationToken).ConfigureAwait(false);
        }

        foreach (var percentage in new[] { 60, 75, 90 })
        {
            await ReportAsync(operationId, OperationPhase.Installing, percentage, $"Running {command.FileName}", cancellationToken).ConfigureAwait(false);
        }

        await ReportAsync(operationId, OperationPhase.Finalizing, 95, "Registering product", cancellationToken).ConfigureAwait(false);

        var version = VersionPattern.Match(command.FileName);
        var record = new ProductRecord
        {
            Entitlement = entitlement,
            ProductAccess = command.ProductAccess,
            Version = version.Success ? version.Value : null,
            FileName = command.FileName,
            DisplayName = command.DisplayName,
            UpdatedAt = DateTime.UtcNow
        };
        _store.Set(record);

        await ReportAsync(operationId, OperationPhase.Completed, 100, $"{entitlement} {command.Action} completed", cancellationToken).ConfigureAwait(false);

        var result = Success($"{entitlement} {record.Version} installed from {command.FileName}");
        result.Version = record.Version;
        return result;
    }

    private async Task ReportAsync(string operationId, OperationPhase phase, int percentage, string details, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _operations[operationId] = _operations[operationId].WithPhaseUpdate(phase, details);

        await SendAsync(PipeMessageFactory.CreateProgress(operationId, new ProgressPayload
        {
            Phase = phase,
            ProgressPercentage = percentage,
            Details = details,
            Timestamp = DateTime.UtcNow
        })).ConfigureAwait(false);

        if (phase != OperationPhase.Completed)
        {
            await Task.Delay(StepDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private OrchestratorResult GetStatus(OrchestratorCommand command)
    {
        if (command.Parameters.TryGetValue("TargetOperationId", out var targetOperationId))
        {
            return _operations.TryGetValue(targetOperationId, out var operation)
                ? Success(JsonHelper.Serialize(operation))
                : Failure(InstallerExitCode.InvalidOperationState, $"Operation {targetOperationId} not found");
        }

        if (command.Parameters.TryGetValue("Entitlement", out var entitlement))
        {
            // Details stay empty while the product is not installed
            var record = _store.Get(entitlement);
            return Success(record == null ? string.Empty : JsonHelper.Serialize(record));
        }

        return Failure(InstallerExitCode.MissingParameters, "A status request needs TargetOperationId or Entitlement");
    }

    private OrchestratorResult Cancel(OrchestratorCommand command)
    {
        if (!command.Parameters.TryGetValue("operationId", out var operationId))
        {
            return Failure(InstallerExitCode.MissingParameters, "A cancel request needs operationId");
        }

        if (_running.TryGetValue(operationId, out var cts))
        {
            cts.Cancel();
            return Success($"Cancellation of {operationId} requested");
        }

        return _operations.ContainsKey(operationId)
            ? Failure(InstallerExitCode.InvalidOperationState, $"Operation {operationId} is not running")
            : Failure(InstallerExitCode.InvalidOperationState, $"Operation {operationId} not found");
    }

    private void ScheduleAutoShutdown()
    {
        if (!_autoShutdown)
        {
            return;
        }

        int generation;
        lock (_operationLock)
        {
            if (!_running.IsEmpty)
            {
                return;
            }

            generation = _operationGeneration;
        }

        _ = Task.Run(async () =>
        {
            // Give the client time to read the result and to send a follow-up operation
            await Task.Delay(IdleShutdownDelay).ConfigureAwait(false);
            lock (_operationLock)
            {
                if (generation != _operationGeneration || !_running.IsEmpty)
                {
                    return;
                }
            }

            RequestExit("auto-shutdown after operations");
        });
    }

    private static string GetEntitlement(OrchestratorCommand command)
    {
        var segments = command.ManagedProductsRegistryPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0 ? segments[^1] : command.ProductAccess.ToString();
    }

    private static OrchestratorResult Success(string details) => new()
    {
        IsSuccess = true,
        ResultCode = InstallerExitCode.Success,
        RawExitCode = (int)InstallerExitCode.Success,
        Details = details
    };

    private static OrchestratorResult Failure(InstallerExitCode exitCode, string errorMessage) => new()
    {
        IsSuccess = false,
        ResultCode = exitCode,
        RawExitCode = (int)exitCode,
        ErrorMessage = errorMessage
    };

    private Task AcknowledgeAsync(PipeMessage request, AckStatus status, string text) =>
        SendAsync(PipeMessageFactory.CreateAcknowledgement(request, new AcknowledgementPayload { Status = status, Message = text }));

    private Task RespondAsync(PipeMessage request, OrchestratorResult result) =>
        SendAsync(PipeMessageFactory.CreateResult(request.OperationId, request.CorrelationId, result));

    private async Task SendAsync(PipeMessage message)
    {
        try
        {
            await _server.SendMessageAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not send {MessageType} for operation {OperationId}: {Error}",
                message.MessageType, message.OperationId, ex.Message);
        }
    }
}
