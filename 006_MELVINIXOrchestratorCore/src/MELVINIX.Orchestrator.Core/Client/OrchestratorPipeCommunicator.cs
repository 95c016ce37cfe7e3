/*
 * Runs the client side of a request/response protocol with an orchestrator process over a named
 * pipe. Each command gets a fresh GUID operation ID, and a TaskCompletionSource is registered
 * under that ID for the caller to await with a timeout. Messages raised by the pipe client's event
 * go into an unbounded channel, which one background task drains. That task completes waiters on
 * Response messages, forwards Progress messages to the progress callback together with the stored
 * command, and only logs Acknowledgements. Two dictionaries keyed by operation ID and guarded by
 * one lock hold the waiters and the sent commands, and crash handling and disposal fail whatever
 * is still pending.
 */
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Helpers;
using MELVINIX.Orchestrator.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MELVINIX.Orchestrator.Core.Client;

/// <summary>
/// Client communicator that uses MELVINIX.Common NamedPipeClient for orchestrator communication
/// </summary>
public class OrchestratorPipeCommunicator : IDisposable
{
    private readonly ILogger _logger;
    private readonly NamedPipeClient _pipeClient;
    private readonly Action<OrchestratorProgressContext> _onProgress;
    /// <summary>
    /// Waiters keyed by operation ID. An entry lives from registration in SendCommandAndWaitAsync
    /// until that method's finally block, HandleOrchestratorCrash or Dispose removes it.
    /// HandleResponseMessage only completes entries and never removes them.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<OrchestratorResult>> _pendingOperations;
    /// <summary>
    /// The command sent under each operation ID, read to label log lines and to build progress
    /// contexts. HandleResponseMessage, HandleOrchestratorCrash and Dispose remove entries, and
    /// progress recovery can add entries for operations this client never sent.
    /// </summary>
    private readonly Dictionary<string, OrchestratorCommand> _operationRequests;
    /// <summary>
    /// Buffers messages between the pipe client's event and the reader in ProcessMessagesAsync; any
    /// thread may write, so SingleWriter is false.
    /// </summary>
    private readonly Channel<PipeMessage> _messageQueue;
    /// <summary>
    /// Cancelled by Dispose to end the reader loop in ProcessMessagesAsync.
    /// </summary>
    private readonly CancellationTokenSource _processingCts;
    private readonly Task _processingTask;
    /// <summary>
    /// Guards both dictionaries, which are plain Dictionary instances with no thread safety of
    /// their own.
    /// </summary>
    private readonly object _lockObject = new();
    /// <summary>
    /// Volatile so a Dispose on one thread is seen by the checks in ConnectAsync and
    /// SendCommandAndWaitAsync on another; it is set only when Dispose's cleanup ends.
    /// </summary>
    private volatile bool _disposed;

    public OrchestratorPipeCommunicator(ILoggerProvider loggerProvider, Action<OrchestratorProgressContext> onProgress)
    {
        if (loggerProvider == null)
        {
            throw new ArgumentNullException(nameof(loggerProvider));
        }
        _onProgress = onProgress ?? throw new ArgumentNullException(nameof(onProgress));
        _logger = loggerProvider.CreateLogger("OrchestratorPipeCommunicator");

        // The pipe name must match the one the orchestrator's server listens on. The numeric
        // settings and the newline delimiter are passed unchanged to NamedPipeClient, which
        // decides what they mean.
        _pipeClient = new NamedPipeClient(
            "CyviNor-VPN-Orchestrator", loggerProvider, 30000, 3, 1000, 4096, "\n");

        _pendingOperations = new Dictionary<string, TaskCompletionSource<OrchestratorResult>>();
        _operationRequests = new Dictionary<string, OrchestratorCommand>();
        // Unbounded, so TryWrite in OnMessageReceived fails only after Dispose completes the
        // writer. SingleReader matches the one processing task started below.
        _messageQueue = Channel.CreateUnbounded<PipeMessage>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        _processingCts = new CancellationTokenSource();
        // Starts the single reader; messages written before it runs simply wait in the channel.
        _processingTask = Task.Run(() => ProcessMessagesAsync(_processingCts.Token));

        // Subscribed last, once every field that OnMessageReceived and the handlers use is
        // assigned.
        _pipeClient.MessageReceived += OnMessageReceived;
        _logger.LogInformation("OrchestratorPipeCommunicator initialized");
    }

    /// <summary>
    /// Check if the communicator is connected to the orchestrator
    /// </summary>
    public bool IsConnected => _pipeClient?.IsConnected ?? false;

    /// <summary>
    /// Check if connected to orchestrator (async version for compatibility)
    /// </summary>
    public Task<bool> IsConnectedAsync()
    {
        // Reads the synchronous property only; nothing is sent, so this reports the pipe client's
        // current state rather than checking with a round trip.
        return Task.FromResult(IsConnected);
    }

    /// <summary>
    /// Connect to the orchestrator process
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(OrchestratorPipeCommunicator));
        }

        _logger.LogInformation("Connecting to orchestrator via Named Pipe");

        try
        {
            // Both catch blocks only log and rethrow, so callers see the pipe client's original
            // exception; the timeout case is logged separately.
            await _pipeClient.ConnectAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Successfully connected to orchestrator");
        }
        catch (TimeoutException ex)
        {
            _logger.LogError(ex, "Timeout while connecting to orchestrator");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to orchestrator");
            throw;
        }
    }

    /// <summary>
    /// Send an installation command and wait for response
    /// </summary>
    public async Task<(string OperationId, OrchestratorResult Result)> SendCommandAndWaitAsync(
        OrchestratorCommand command,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(OrchestratorPipeCommunicator));
        }

        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        // Does not connect on demand. SendSimpleRequestAsync connects first and then calls this
        // method.
        if (!IsConnected)
        {
            throw new InvalidOperationException("Not connected to orchestrator");
        }

        // Every call gets its own GUID, including cancellations, heartbeats and status queries;
        // responses are matched to waiters only by this string.
        var operationId = Guid.NewGuid().ToString();

        var message = PipeMessageFactory.CreateCommand(operationId, command);
        // RunContinuationsAsynchronously matters here. HandleResponseMessage completes this source
        // while holding _lockObject on the processing task, and without this option the awaiting
        // caller's continuation could run inline there, under the lock, blocking the reader loop.
        var tcs = new TaskCompletionSource<OrchestratorResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        _logger.LogInformation("Sending {Action} command for {ProductAccess} (Operation: {OperationId})",
            command.Action, command.ProductAccess, operationId);

        try
        {
            // Register pending operation and store request context
            lock (_lockObject)
            {
                // Registration happens before the send. A Response that arrives before the await
                // below therefore still finds its waiter instead of being logged as unknown.
                if (!_pendingOperations.TryAdd(operationId, tcs))
                {
                    throw new InvalidOperationException($"Operation ID collision: {operationId}");
                }

                // Store the request context for later reference when messages come back
                _operationRequests[operationId] = command;
            }

            // Send message
            await _pipeClient.SendMessageAsync(message).ConfigureAwait(false);

            // Wait for response with timeout
            using var timeoutCts = new CancellationTokenSource(timeout);
            // The timeout clock starts only after SendMessageAsync returns, so time spent sending
            // is not counted. The linked token fires on whichever comes first, caller cancellation
            // or timeout.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeoutCts.Token);

            try
            {
                // Besides a Response, HandleOrchestratorCrash can end this wait with a failure
                // result, which is returned normally. Dispose can end it with an
                // ObjectDisposedException.
                var result = await tcs.Task.WaitAsync(linkedCts.Token).ConfigureAwait(false);
                _logger.LogInformation("Received response for operation {OperationId}: Success={Success}, ExitCode={ExitCode}",
                    operationId, result.IsSuccess, result.ResultCode);

                return (operationId, result);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                // Only the timeout becomes a TimeoutException; caller cancellation passes through
                // as OperationCanceledException. Example: with a 30 s timeout and the caller's
                // token cancelled at 5 s, timeoutCts is not yet cancelled, so the caller sees
                // OperationCanceledException.
                _logger.LogError("Operation {OperationId} timed out after {Timeout}", operationId, timeout);
                throw new TimeoutException($"Operation timed out after {timeout}");
            }
        }
        finally
        {
            // Clean up pending operation
            lock (_lockObject)
            {
                // Runs on success, timeout, cancellation and send failure alike. Remove returns
                // false when HandleOrchestratorCrash or Dispose already cleared the entry. Only
                // the waiter is removed here; the stored command stays in _operationRequests until
                // a response, crash or dispose clears it.
                if (_pendingOperations.Remove(operationId))
                {
                    _logger.LogDebug("Removed pending operation {OperationId}", operationId);
                }
            }
        }
    }

    /// <summary>
    /// Send a cancellation request for an operation
    /// </summary>
    public async Task<bool> SendCancellationAsync(string operationId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(operationId))
        {
            throw new ArgumentException("Operation ID cannot be null or empty", nameof(operationId));
        }

        _logger.LogInformation("Sending cancellation request for operation {OperationId}", operationId);

        try
        {
            // The cancel request is itself a command with its own new operation ID; the target
            // operation travels only in the operationId parameter.
            var cancellationRequest = new OrchestratorCommand
            {
                Action = RequestAction.CancelOperation,
                Parameters = new Dictionary<string, string>
                {
                    ["operationId"] = operationId
                }
            };

            // Goes through SendCommandAndWaitAsync with a 10-second timeout. Being disposed,
            // disconnected or timed out surfaces as an exception, which the catch below turns into
            // false.
            var (_, result) = await SendCommandAndWaitAsync(
                cancellationRequest, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            // True only when the orchestrator's response reports success; every failure result,
            // timeout or exception yields false.
            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send cancellation for operation {OperationId}", operationId);
            return false;
        }
    }

    /// <summary>
    /// Send a general request to the orchestrator and wait for response
    /// </summary>
    public async Task<OrchestratorResult> SendSimpleRequestAsync(
        OrchestratorCommand request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Ensure we're connected
        if (!IsConnected)
        {
            _logger.LogInformation("Not connected, establishing connection for simple request");
            // Connects on demand. Nothing here catches a failed connect, so its exception
            // propagates to the caller.
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        var operationId = Guid.NewGuid().ToString();
        var message = PipeMessageFactory.CreateCommand(operationId, request);

        _logger.LogDebug("Sending simple {Action} command (Operation: {OperationId})",
            request.Action, operationId);

        // Use existing SendCommandAndWaitAsync with reasonable timeout
        var (_, result) = await SendCommandAndWaitAsync(
            request,
            TimeSpan.FromSeconds(30),
            cancellationToken).ConfigureAwait(false);

        // Uses a fixed 30-second timeout and does not pass the operation ID back to the caller.
        return result;
    }

    /// <summary>
    /// Send a heartbeat message to keep connection alive
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if we're connected first
            if (!IsConnected)
            {
                // Not connected is normal - no need to log
                _logger.LogDebug("Skipping heartbeat - not connected to orchestrator");
                // Returns before SendSimpleRequestAsync, whose on-demand connect would otherwise
                // run while the pipe is down.
                return false;
            }

            // Create a heartbeat request
            var request = new OrchestratorCommand
            {
                Action = RequestAction.Heartbeat
            };

            // Send with a short timeout - heartbeat should be fast
            _logger.LogDebug("Sending heartbeat to orchestrator");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This 2-second limit is shorter than the 30-second timeout in SendSimpleRequestAsync,
            // so it normally ends a slow heartbeat. It reaches SendCommandAndWaitAsync as the
            // caller's token, so expiry raises OperationCanceledException rather than
            // TimeoutException and lands in the last catch below.
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            var result = await SendSimpleRequestAsync(request, cts.Token).ConfigureAwait(false);

            // A null result and IsSuccess false both count as a failed heartbeat.
            if (result?.IsSuccess == true)
            {
                _logger.LogDebug("Orchestrator responded to heartbeat");
                return true;
            }

            _logger.LogWarning("Orchestrator heartbeat failed: {Error}", result?.ErrorMessage);
            return false;
        }
        catch (TimeoutException)
        {
            // Reached when the inner 30-second response timeout or a connect timeout raises
            // TimeoutException; the 2-second limit above does not arrive here.
            _logger.LogWarning("Orchestrator heartbeat timed out");
            return false;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Not connected"))
        {
            // This can happen during shutdown race conditions
            _logger.LogDebug("Heartbeat failed - orchestrator connection lost (likely during shutdown)");
            // The filter matches the text of the exception that SendCommandAndWaitAsync throws
            // when not connected. Rewording that message moves this case to the general catch.
            return false;
        }
        catch (Exception ex)
        {
            // Every other exception ends here with false, including the OperationCanceledException
            // from the 2-second limit or the caller's token.
            _logger.LogWarning("Failed to send heartbeat to orchestrator: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Handle orchestrator crash by failing all pending operations immediately
    /// </summary>
    public void HandleOrchestratorCrash(MELVINIX.Common.Enums.InstallerExitCode exitCode, string crashDetails)
    {
        try
        {
            _logger.LogWarning("Handling orchestrator crash (ExitCode: {ExitCode}) - failing {PendingCount} pending operations",
                exitCode, _pendingOperations.Count);

            List<TaskCompletionSource<OrchestratorResult>> pendingTasks;
            List<OrchestratorCommand> requestContexts;

            // Snapshots and clears both maps under the lock, then completes waiters outside it.
            // Callers still waiting are released at once instead of running out their timeouts.
            lock (_lockObject)
            {
                pendingTasks = _pendingOperations.Values.ToList();
                requestContexts = _operationRequests.Values.ToList();
                _pendingOperations.Clear();
                _operationRequests.Clear();
            }

            // Cancel all pending operations immediately
            var failureResult = new OrchestratorResult
            {
                IsSuccess = false,
                ResultCode = InstallerExitCode.OrchestratorCrash,
                ErrorMessage = $"Orchestrator process crashed (Exit Code: {exitCode}). {crashDetails}",
                ExecutionTime = TimeSpan.Zero
            };

            // Every waiter receives the same result instance, and SendCommandAndWaitAsync returns
            // it normally rather than throwing. TrySetResult leaves a source that already has a
            // result unchanged, so a waiter that just got its real response keeps it.
            foreach (var tcs in pendingTasks)
            {
                tcs.TrySetResult(failureResult);
            }

            _logger.LogInformation("Failed {Count} pending operations due to orchestrator crash", pendingTasks.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling orchestrator crash (ExitCode: {ExitCode})", exitCode);
        }
    }

    /// <summary>
    /// Check if an application is installed using the orchestrator (app-agnostic)
    /// </summary>
    public async Task<bool> IsApplicationInstalledAsync(string entitlement, CancellationToken cancellationToken = default)
    {
        // A blank entitlement answers false without a round trip.
        if (string.IsNullOrWhiteSpace(entitlement))
        {
            return false;
        }

        try
        {
            _logger.LogDebug("Checking installation status for {Entitlement}", entitlement);

            var request = new OrchestratorCommand
            {
                Action = RequestAction.GetStatus,
                Parameters = new Dictionary<string, string> { { "Entitlement", entitlement } }
            };

            var result = await SendSimpleRequestAsync(request, cancellationToken).ConfigureAwait(false);

            // Installed means a successful GetStatus response with non-empty Details; the content
            // of Details is not inspected. Example: IsSuccess true with empty Details gives false.
            var isInstalled = result?.IsSuccess == true && !string.IsNullOrEmpty(result.Details);
            _logger.LogDebug("{Entitlement} installation status: {IsInstalled}", entitlement, isInstalled);

            return isInstalled;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check installation status for {Entitlement}", entitlement);
            return false; // Default to not installed on error
        }
    }

    /// <summary>
    /// Get the status of a specific operation
    /// </summary>
    public async Task<OperationStatus> GetOperationStatusAsync(string operationId, CancellationToken cancellationToken = default)
    {
        // Only a blank ID throws. Every failure after this point, including a failed connect,
        // returns null.
        if (string.IsNullOrWhiteSpace(operationId))
        {
            throw new ArgumentException("Operation ID cannot be null or empty", nameof(operationId));
        }

        try
        {
            _logger.LogDebug("Getting status for operation {OperationId}", operationId);

            // Uses the same GetStatus action as IsApplicationInstalledAsync, but the
            // TargetOperationId key asks about an operation instead of the Entitlement key.
            var request = new OrchestratorCommand
            {
                Action = RequestAction.GetStatus,
                Parameters = new Dictionary<string, string> { { "TargetOperationId", operationId } }
            };

            var result = await SendSimpleRequestAsync(request, cancellationToken).ConfigureAwait(false);

            if (result?.IsSuccess == true && !string.IsNullOrEmpty(result.Details))
            {
                // If deserialization yields null, null is returned just as for a failed request.
                var status = JsonHelper.TryDeserializeJson<OperationStatus>(result.Details);
                _logger.LogDebug("Operation {OperationId} status: Phase={Phase}", operationId, status?.CurrentPhase);
                return status;
            }

            _logger.LogWarning("Failed to get status for operation {OperationId}: {Error}", operationId, result?.ErrorMessage);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting status for operation {OperationId}", operationId);
            return null;
        }
    }

    /// <summary>
    /// List all active operations
    /// </summary>
    public async Task<List<OperationStatus>> ListOperationsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Listing all operations");

            var request = new OrchestratorCommand
            {
                Action = RequestAction.ListOperations
            };

            var result = await SendSimpleRequestAsync(request, cancellationToken).ConfigureAwait(false);

            if (result?.IsSuccess == true && !string.IsNullOrEmpty(result.Details))
            {
                // Never returns null. A failed deserialization, an unsuccessful response, empty
                // Details or an exception all yield an empty list, so an empty list does not prove
                // that no operations exist.
                var operations = JsonHelper.TryDeserializeJson<List<OperationStatus>>(result.Details) ?? new List<OperationStatus>();
                _logger.LogDebug("Listed {Count} operations", operations.Count);
                return operations;
            }

            _logger.LogWarning("Failed to list operations: {Error}", result?.ErrorMessage);
            return new List<OperationStatus>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing operations");
            return new List<OperationStatus>();
        }
    }

    /// <summary>
    /// Dispose the pipe communicator
    /// </summary>
    public void Dispose()
    {
        // Repeat calls return here once the first call's finally block has set _disposed.
        if (_disposed)
        {
            return;
        }

        _logger.LogInformation("Disposing OrchestratorPipeCommunicator");

        try
        {
            // Stop message processing
            _processingCts?.Cancel();
            // Cancellation comes first, so ReadAllAsync stops with OperationCanceledException even
            // if messages remain in the channel. Completing the writer makes later TryWrite calls
            // in OnMessageReceived fail and log a warning.
            _messageQueue?.Writer.TryComplete();

            // Wait for processing task to complete (with timeout)
            try
            {
                // Wait returns false after 2 seconds rather than throwing, and disposal carries on
                // either way; the empty catch swallows any exception from the task.
                _processingTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Ignore exceptions from processing task during disposal
            }

            lock (_lockObject)
            {
                // Cancel all pending operations
                foreach (var tcs in _pendingOperations)
                {
                    // Waiters blocked in SendCommandAndWaitAsync then throw
                    // ObjectDisposedException to their callers. TrySetException leaves sources
                    // that are already completed alone.
                    tcs.Value.TrySetException(new ObjectDisposedException("Communicator is being disposed"));
                }
                _pendingOperations.Clear();
                _operationRequests.Clear();
            }

            if (_pipeClient != null)
            {
                // Unsubscribing first stops the pipe client from calling OnMessageReceived on this
                // object.
                _pipeClient.MessageReceived -= OnMessageReceived;
                _pipeClient.Dispose();
            }

            // Dispose cancellation token source
            _processingCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during dispose");
        }
        finally
        {
            // Set even if cleanup threw, so a later call returns early.
            _disposed = true;
            _logger.LogInformation("OrchestratorPipeCommunicator disposed");
        }
    }

    private void OnMessageReceived(object sender, PipeMessage message)
    {
        try
        {
            // Queue the message for processing instead of processing synchronously
            if (!_messageQueue.Writer.TryWrite(message))
            {
                // With an unbounded channel this happens only after Dispose has completed the
                // writer, and the message is dropped.
                _logger.LogWarning("Failed to queue message of type {MessageType} for operation {OperationId}",
                    message.MessageType, message.OperationId);
            }
            else
            {
                // Get context for better logging
                OrchestratorCommand context = null;
                // The lookup only chooses a log template; the message has already been queued
                // regardless.
                lock (_lockObject)
                {
                    _operationRequests.TryGetValue(message.OperationId, out context);
                }

                if (context != null)
                {
                    _logger.LogDebug("Queued {MessageType} message for {Action} operation on {ProductAccess} (Operation: {OperationId})",
                        message.MessageType, context.Action, context.ProductAccess, message.OperationId);
                }
                else
                {
                    _logger.LogDebug("Queued {MessageType} message for operation {OperationId}",
                        message.MessageType, message.OperationId);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught so that they do not propagate back into the pipe client that
            // raised the event.
            _logger.LogError(ex, "Error handling received message");
        }
    }

    private async Task ProcessMessagesAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Started message processing task");

        try
        {
            // One consumer handles messages one at a time in arrival order, so a slow handler or
            // progress callback delays every later message, responses included.
            await foreach (var message in _messageQueue.Reader.ReadAllAsync(cancellationToken))
            {
                try
                {
                    ProcessSingleMessage(message);
                }
                catch (Exception ex)
                {
                    // This per-message catch keeps one failing message from ending the loop;
                    // cancellation or a failure of the channel itself ends it.
                    _logger.LogError(ex, "Error processing message of type {MessageType}", message.MessageType);
                    // Continue processing other messages
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The expected exit once Dispose cancels _processingCts.
            _logger.LogInformation("Message processing task cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in message processing task");
        }
    }

    private void ProcessSingleMessage(PipeMessage message)
    {
        // Get context for better debugging
        OrchestratorCommand context = null;
        // This lookup only affects logging; each handler below does its own lookup.
        lock (_lockObject)
        {
            _operationRequests.TryGetValue(message.OperationId, out context);
        }

        if (context != null)
        {
            _logger.LogDebug("Processing {MessageType} message for {Action} operation on {ProductAccess}",
                message.MessageType, context.Action, context.ProductAccess);
        }
        else
        {
            _logger.LogDebug("Processing {MessageType} message", message.MessageType);
        }

        switch (message.MessageType)
        {
            case MessageType.Response:
                HandleResponseMessage(message);
                break;

            case MessageType.Progress:
                HandleProgressMessage(message);
                break;

            // Acknowledgements are only logged. They neither complete the waiter nor extend its
            // timeout.
            case MessageType.Acknowledgement:
                HandleAcknowledgementMessage(message);
                break;

            // Unknown types are logged and dropped, and the waiter for that operation keeps
            // waiting.
            default:
                _logger.LogWarning("Received unknown message type {MessageType} for operation {OperationId}",
                    message.MessageType, message.OperationId);
                break;
        }
    }

    private void HandleResponseMessage(PipeMessage message)
    {
        try
        {
            var result = JsonHelper.DeserializeOrDefault<OrchestratorResult>(message.Payload);
            if (result == null)
            {
                _logger.LogError("Failed to deserialize OrchestratorResult for operation {OperationId}",
                    message.OperationId);
                // A failure result is substituted so the waiter completes now with IsSuccess false
                // instead of running out its timeout.
                result = new OrchestratorResult { IsSuccess = false, ErrorMessage = "Failed to deserialize response" };
            }

            // Get the request context before removing it (for logging)
            OrchestratorCommand requestContext = null;

            // Complete the pending operation
            lock (_lockObject)
            {
                // The waiter stays in _pendingOperations; the finally block of
                // SendCommandAndWaitAsync removes it after the caller resumes.
                if (_pendingOperations.TryGetValue(message.OperationId, out TaskCompletionSource<OrchestratorResult> tcs))
                {
                    // False when this source already has a result, for example from an earlier
                    // response with the same ID; the first result wins.
                    if (tcs.TrySetResult(result))
                    {
                        _logger.LogInformation("Completed pending operation with success={Success}", result.IsSuccess);
                    }
                }
                else
                {
                    // Also the path for a response that arrives after its caller timed out or
                    // cancelled, because the finally block of SendCommandAndWaitAsync has already
                    // removed the waiter.
                    _logger.LogWarning("Received response for unknown operation {OperationId}", message.OperationId);
                }

                // Get context before removing (for logging)
                _operationRequests.TryGetValue(message.OperationId, out requestContext);

                // Clean up request context
                if (_operationRequests.Remove(message.OperationId))
                {
                    _logger.LogDebug("Removed request context for completed operation {OperationId}", message.OperationId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling response message for operation {OperationId}", message.OperationId);

            // Complete the pending operation with the exception
            lock (_lockObject)
            {
                if (_pendingOperations.TryGetValue(message.OperationId, out TaskCompletionSource<OrchestratorResult> tcs))
                {
                    // The waiter gets the exception, so SendCommandAndWaitAsync rethrows it to its
                    // caller instead of waiting out the timeout.
                    tcs.TrySetException(ex);
                }

                _operationRequests.Remove(message.OperationId);
            }
        }
    }

    private void HandleProgressMessage(PipeMessage message)
    {
        try
        {
            // Progress has no waiter of its own; it only feeds the _onProgress callback, and an
            // undeserializable payload is logged and dropped.
            var progress = JsonHelper.DeserializeOrDefault<ProgressPayload>(message.Payload);
            if (progress != null)
            {
                // Get the request context for this operation
                OrchestratorCommand requestContext = null;
                lock (_lockObject)
                {
                    _operationRequests.TryGetValue(message.OperationId, out requestContext);
                }

                // Forward ALL progress messages that we can match to an operation context
                // The client will decide what to log based on user preferences
                if (requestContext != null)
                {
                    try
                    {
                        // Runs on the processing task; exceptions from the callback are logged
                        // here and do not reach the loop.
                        _onProgress?.Invoke(new OrchestratorProgressContext
                        {
                            Progress = progress,
                            ProductAccess = requestContext.ProductAccess,
                            Action = requestContext.Action,
                            OperationId = message.OperationId
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in progress callback for operation {OperationId}", message.OperationId);
                    }
                }
                else
                {
                    // Context missing - likely a healthcheck or background operation triggered by orchestrator
                    // Try to recover by querying orchestrator for operation details (fire and forget)
                    _logger.LogDebug("Request context not found for operation {OperationId} - will query orchestrator for context", message.OperationId);

                    // Fire and forget recovery task - capture variables before async call
                    var progressToReplay = new { OperationId = message.OperationId, Progress = progress };
                    // The query must run off the processing task. GetOperationStatusAsync waits
                    // for a Response that only this same single reader can deliver, so blocking on
                    // it inline would stall the loop until the query's 30-second timeout.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // This query is an ordinary command with its own operation ID.
                            // GetOperationStatusAsync returns null on any failure, which leads to
                            // the else branch below.
                            var operationStatus = await GetOperationStatusAsync(progressToReplay.OperationId, CancellationToken.None);

                            // Only replay if operation still exists and is active
                            if (operationStatus != null && operationStatus.CurrentPhase != OperationPhase.Completed && operationStatus.CurrentPhase != OperationPhase.Failed)
                            {
                                // Convert the operation details to the proper enums
                                if (!Enum.TryParse<RequestAction>(operationStatus.Action.ToString(), true, out var currentAction))
                                {
                                    // Action is turned into text and parsed back
                                    // case-insensitively; a value with no RequestAction member of
                                    // the same name drops the progress message.
                                    _logger.LogWarning("Could not parse Action '{Action}' to RequestAction enum for operation {OperationId}",
                                        operationStatus.Action, progressToReplay.OperationId);
                                    return;
                                }

                                if (!Enum.TryParse<ProductAccess>(operationStatus.ProductName, true, out var currentProduct))
                                {
                                    // Same rule for ProductName: without a matching ProductAccess
                                    // member, the progress message is dropped.
                                    _logger.LogWarning("Could not parse ProductName '{ProductName}' to ProductAccess enum for operation {OperationId}",
                                        operationStatus.ProductName, progressToReplay.OperationId);
                                    return;
                                }

                                // Create and cache context using actual operation data
                                var recoveredContext = new OrchestratorCommand
                                {
                                    ProductAccess = currentProduct,
                                    Action = currentAction
                                };

                                lock (_lockObject)
                                {
                                    // Double-check context doesn't already exist (race condition protection)
                                    if (!_operationRequests.ContainsKey(progressToReplay.OperationId))
                                    {
                                        // Checked under the lock because the regular path or
                                        // another recovery for the same ID may have stored a
                                        // context while the query was in flight; an existing entry
                                        // is kept. Once cached, later progress for this ID takes
                                        // the direct callback path above.
                                        _operationRequests[progressToReplay.OperationId] = recoveredContext;
                                        _logger.LogInformation("Cached operation context for {OperationId} - Action: {Action}, ProductAccess: {ProductAccess}",
                                            progressToReplay.OperationId, recoveredContext.Action, recoveredContext.ProductAccess);
                                    }
                                }

                                // Replay progress callback with recovered context
                                _onProgress?.Invoke(new OrchestratorProgressContext
                                {
                                    Progress = progressToReplay.Progress,
                                    ProductAccess = currentProduct,
                                    Action = currentAction,
                                    OperationId = progressToReplay.OperationId
                                });

                                // The replay above uses the values parsed here even when an
                                // earlier context was already cached, and it runs on a thread-pool
                                // thread.
                                _logger.LogInformation("Invoked progress callback for orphaned operation {OperationId} - Action: {Action}, Phase: {Phase}",
                                    progressToReplay.OperationId, currentAction, operationStatus.CurrentPhase);
                            }
                            else
                            {
                                // Completed, Failed or unfound operations are ignored, so their
                                // progress message is dropped.
                                _logger.LogDebug("Operation {OperationId} is no longer active or not found - ignoring progress message",
                                    progressToReplay.OperationId);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches both query failures and exceptions thrown by the replayed
                            // callback; nothing else observes this task.
                            _logger.LogWarning(ex, "Could not query orchestrator for operation {OperationId}", progressToReplay.OperationId);
                        }
                    });
                }
            }
            else
            {
                _logger.LogWarning("Failed to deserialize ProgressPayload for operation {OperationId}",
                    message.OperationId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling progress message for operation {OperationId}", message.OperationId);
        }
    }

    private void HandleAcknowledgementMessage(PipeMessage message)
    {
        try
        {
            // The payload is parsed only as a check; nothing from it is stored or used.
            var ack = JsonHelper.DeserializeOrDefault<AcknowledgementPayload>(message.Payload);
            if (ack != null)
            {
                _logger.LogDebug("Received AcknowledgementPayload for operation {OperationId}", message.OperationId);
            }
            else
            {
                _logger.LogWarning("Failed to deserialize AcknowledgementPayload for operation {OperationId}",
                    message.OperationId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling acknowledgement message for operation {OperationId}", message.OperationId);
        }
    }
}
