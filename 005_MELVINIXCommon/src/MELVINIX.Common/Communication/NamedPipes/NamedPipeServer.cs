using System.IO.Pipes;
using System.Text;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using MELVINIX.Common.Constants;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;

namespace MELVINIX.Common.Communication.NamedPipes;

/// <summary>
/// Named pipe server that handles communication with named pipe clients
/// Typically used by orchestration services to communicate with UI or other clients
/// </summary>
/// <typeparam name="T">The message type to handle</typeparam>
public class NamedPipeServer<T> : IDisposable where T : class
{
    #region Private Fields

    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly int _maxServerInstances;
    private readonly int _bufferSize;
    private readonly string _messageDelimiter;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly SemaphoreSlim _connectionSemaphore;

    private NamedPipeServerStream? _pipeServer;
    private Task? _serverTask;
    private Task? _messageProcessorTask;

    // Message broadcasting
    private readonly Channel<(T Message, string ClientId)> _messageChannel;

    private volatile bool _isRunning;
    private volatile bool _disposed;

    #endregion

    #region Constants

    private const int StopTimeoutMilliseconds = 5000; // 5 seconds timeout for stop operation

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the NamedPipeServer class
    /// </summary>
    /// <param name="pipeName">The name of the named pipe</param>
    /// <param name="loggerProvider">Logger provider for creating loggers</param>
    /// <param name="channelOptions">Message queue channel options (bounded or unbounded)</param>
    /// <param name="maxServerInstances">Maximum number of server instances</param>
    /// <param name="bufferSize">Buffer size for messages</param>
    /// <param name="messageDelimiter">Message delimiter for framing</param>
    public NamedPipeServer(
        string pipeName,
        ILoggerProvider loggerProvider,
        ChannelOptions? channelOptions = null,
        int maxServerInstances = PipeDefaults.MaxServerInstances,
        int bufferSize = PipeDefaults.BufferSize,
        string messageDelimiter = PipeDefaults.MessageDelimiter)
    {
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            throw new ArgumentException("Pipe name cannot be null or empty", nameof(pipeName));
        }

        _pipeName = pipeName;
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider))).CreateLogger("NamedPipeServer");
        _maxServerInstances = maxServerInstances;
        _bufferSize = bufferSize;
        _messageDelimiter = messageDelimiter ?? PipeDefaults.MessageDelimiter;
        _cancellationTokenSource = new CancellationTokenSource();
        _connectionSemaphore = new SemaphoreSlim(1, 1);

        // Configure message channel
        if (channelOptions == null)
        {
            // Default to bounded channel for backpressure protection
            var boundedOptions = new BoundedChannelOptions(100)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true, // We have one message processor
                SingleWriter = false // Multiple clients may connect
            };
            _messageChannel = Channel.CreateBounded<(T, string)>(boundedOptions);
            _logger.LogInformation("Message queue initialized with default bounded channel (capacity 100, wait policy)");
        }
        else
        {
            // Use provided channel options
            switch (channelOptions)
            {
                case BoundedChannelOptions bounded:
                    _messageChannel = Channel.CreateBounded<(T, string)>(bounded);
                    _logger.LogInformation(
                        "Message queue initialized with bounded channel (capacity {Capacity}, {FullMode} policy)",
                        bounded.Capacity, bounded.FullMode);
                    break;
                case UnboundedChannelOptions unbounded:
                    _messageChannel = Channel.CreateUnbounded<(T, string)>(unbounded);
                    _logger.LogInformation("Message queue initialized with unbounded channel");
                    break;
                default:
                    throw new ArgumentException("Unsupported channel options type", nameof(channelOptions));
            }
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether the server is currently running
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Gets the name of the named pipe
    /// </summary>
    public string PipeName => _pipeName;

    #endregion

    #region Public Events

    /// <summary>
    /// Event raised when a message is received from a client
    /// </summary>
    public event EventHandler<T>? MessageReceived;

    /// <summary>
    /// Event raised when a client connects
    /// </summary>
    public event EventHandler<string>? ClientConnected;

    /// <summary>
    /// Event raised when a client disconnects
    /// </summary>
    public event EventHandler<string>? ClientDisconnected;

    /// <summary>
    /// Event raised when the server starts
    /// </summary>
    public event EventHandler? ServerStarted;

    /// <summary>
    /// Event raised when the server stops
    /// </summary>
    public event EventHandler? ServerStopped;

    #endregion

    #region Public Methods

    /// <summary>
    /// Starts the named pipe server
    /// </summary>
    /// <returns>A task representing the asynchronous operation</returns>
    public virtual async Task StartAsync()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NamedPipeServer<T>));
        }

        // StopAsync cancels the token and completes the message channel for good
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            throw new InvalidOperationException("The server cannot be started again after it was stopped");
        }

        if (_isRunning)
        {
            _logger.LogInformation("Server is already running");
            return;
        }

        var startMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Starting Named Pipe Server on pipe: {_pipeName}"
            : "Starting Named Pipe Server";
        _logger.LogInformation(startMessage);

        _isRunning = true;

        // Start the server loops
        _serverTask = Task.Run(async () => await RunServerLoopAsync(_cancellationTokenSource.Token).ConfigureAwait(false));
        _messageProcessorTask = Task.Run(async () => await ProcessMessageQueueAsync(_cancellationTokenSource.Token).ConfigureAwait(false));

        // Raise event
        SafeInvokeEvent(ServerStarted, EventArgs.Empty, nameof(ServerStarted));

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the named pipe server
    /// </summary>
    /// <param name="timeoutMs">Timeout in milliseconds (0 for default timeout)</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public virtual async Task StopAsync(int timeoutMs = 0)
    {
        if (!_isRunning)
        {
            return;
        }

        if (timeoutMs <= 0)
        {
            timeoutMs = StopTimeoutMilliseconds;
        }

        var stopMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Stopping Named Pipe Server on pipe: {_pipeName}"
            : "Stopping Named Pipe Server";
        _logger.LogInformation(stopMessage);

        _isRunning = false;

        // Cancel all operations
        await _cancellationTokenSource.CancelAsync();

        // Complete the message channel writer
        _messageChannel.Writer.TryComplete();

        try
        {
            // Wait for tasks to complete
            var tasks = new List<Task>();
            if (_serverTask != null) tasks.Add(_serverTask);
            if (_messageProcessorTask != null) tasks.Add(_messageProcessorTask);

            if (tasks.Any())
            {
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs))
                    .ConfigureAwait(false);
            }
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Server shutdown timed out after {TimeoutMs}ms", timeoutMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during server shutdown");
        }

        // Raise event
        SafeInvokeEvent(ServerStopped, EventArgs.Empty, nameof(ServerStopped));
    }

    /// <summary>
    /// Sends a message to all connected clients
    /// </summary>
    /// <param name="message">Message to send</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public virtual async Task SendMessageAsync(PipeMessage message)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NamedPipeServer<T>));
        }

        await _connectionSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var pipeServer = _pipeServer;
            if (!_isRunning || pipeServer is not { IsConnected: true })
            {
                throw new InvalidOperationException("No client is connected");
            }

            var messageJson = JsonHelper.Serialize(message);
            var messageBytes = Encoding.UTF8.GetBytes(messageJson + _messageDelimiter);

            var messageTypeName = message.MessageType == MessageType.Response ? "Response" : message.MessageType.ToString();
            _logger.LogInformation("Server sending {MessageType} to client", messageTypeName);
            await pipeServer.WriteAsync(messageBytes, 0, messageBytes.Length).ConfigureAwait(false);
            await pipeServer.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while sending message in NamedPipeServer: {ErrorMessage}", ex.Message);
            throw;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    #endregion

    #region IDisposable Implementation

    /// <summary>
    /// Releases all resources used by the NamedPipeServer
    /// </summary>
    public virtual void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        try
        {
            _isRunning = false;
            try
            {
                _cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
            _messageChannel?.Writer.TryComplete();

            // Wait for tasks if they exist
            var tasksToWait = new List<Task>();
            if (_serverTask is { IsCompleted: false })
            {
                tasksToWait.Add(_serverTask);
            }
            if (_messageProcessorTask is { IsCompleted: false })
            {
                tasksToWait.Add(_messageProcessorTask);
            }

            if (tasksToWait.Count > 0)
            {
                try
                {
                    Task.WaitAll(tasksToWait.ToArray(), TimeSpan.FromMilliseconds(TimeoutConfiguration.DisposalWaitTimeoutMs));
                }
                catch (AggregateException ex)
                {
                    _logger.LogWarning(ex, "Some tasks did not complete gracefully during disposal");
                }
            }

            // Dispose pipe server
            try
            {
                _pipeServer?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error disposing pipe server stream");
            }

            _connectionSemaphore?.Dispose();
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during NamedPipeServer disposal");
        }
    }

    #endregion

    #region Protected Virtual Methods

    /// <summary>
    /// Creates a new named pipe server stream
    /// </summary>
    /// <returns>A new NamedPipeServerStream instance</returns>
    protected virtual NamedPipeServerStream CreatePipeServer()
    {
        return NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            _maxServerInstances,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous,
            _bufferSize,
            _bufferSize,
            CreatePipeSecurity());
    }

    /// <summary>
    /// Creates the security configuration for the named pipe
    /// </summary>
    /// <returns>Configured PipeSecurity instance</returns>
    protected virtual PipeSecurity CreatePipeSecurity()
    {
        var pipeSecurity = new PipeSecurity();

        // Allow all local users to connect
        pipeSecurity.SetAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));

        return pipeSecurity;
    }

    /// <summary>
    /// Main server loop that handles incoming connections
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    private async Task RunServerLoopAsync(CancellationToken cancellationToken)
    {
        var loopStartMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Named Pipe Server loop started on pipe: {_pipeName}"
            : "Named Pipe Server loop started";
        _logger.LogInformation(loopStartMessage);

        while (_isRunning && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Create new pipe server for each connection
                _pipeServer = CreatePipeServer();

                var waitingMessage = _logger.IsEnabled(LogLevel.Debug)
                    ? $"Waiting for client connection on pipe: {_pipeName}"
                    : "Waiting for client connection";
                _logger.LogInformation(waitingMessage);

                // Wait for client connection
                await _pipeServer.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                if (_pipeServer.IsConnected)
                {
                    var clientId = $"Client_{DateTime.UtcNow.Ticks}";

                    var connectedMessage = _logger.IsEnabled(LogLevel.Debug)
                        ? $"Client connected to pipe {_pipeName}: {clientId}"
                        : $"Client connected: {clientId}";
                    _logger.LogInformation(connectedMessage);

                    // Raise event
                    SafeInvokeEvent(ClientConnected, clientId, nameof(ClientConnected));

                    // Handle client communication
                    await HandleClientAsync(_pipeServer, clientId, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in server loop");
                await Task.Delay(TimeoutConfiguration.RetryDelayMs, cancellationToken); // Wait before retrying
            }
            finally
            {
                try
                {
                    _pipeServer?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error disposing pipe server");
                }

                _pipeServer = null;
            }
        }

        var loopEndMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Named Pipe Server loop ended on pipe: {_pipeName}"
            : "Named Pipe Server loop ended";
        _logger.LogInformation(loopEndMessage);
    }

    /// <summary>
    /// Handles communication with a connected client
    /// </summary>
    /// <param name="pipeServer">The pipe server stream</param>
    /// <param name="clientId">Client identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    protected virtual async Task HandleClientAsync(
        NamedPipeServerStream pipeServer,
        string clientId,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[_bufferSize];
        var messageBuffer = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(_bufferSize)];

        try
        {
            while (pipeServer.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                var bytesRead = await pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                    .ConfigureAwait(false);

                if (bytesRead == 0)
                {
                    _logger.LogInformation("Client {ClientId} closed the connection", clientId);
                    break; // Client disconnected
                }

                var charCount = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);
                messageBuffer.Append(charBuffer, 0, charCount);

                // Process complete messages
                ProcessCompleteMessages(messageBuffer, clientId);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation is requested
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling client {ClientId}", clientId);
        }
        finally
        {
            var disconnectedMessage = _logger.IsEnabled(LogLevel.Debug)
                ? $"Client {clientId} disconnected from pipe: {_pipeName}"
                : $"Client {clientId} disconnected";
            _logger.LogInformation(disconnectedMessage);

            // Raise event
            SafeInvokeEvent(ClientDisconnected, clientId, nameof(ClientDisconnected));
        }
    }

    /// <summary>
    /// Attempts to deserialize a JSON message to a typed object
    /// </summary>
    /// <param name="messageText">The JSON message text</param>
    /// <returns>The deserialized message or null if failed</returns>
    protected virtual T? TryDeserializeJson(string messageText)
    {
        return JsonHelper.TryDeserializeJson<T>(messageText);
    }

    /// <summary>
    /// Processes complete messages from the message buffer
    /// </summary>
    /// <param name="messageBuffer">Buffer containing potential messages</param>
    /// <param name="clientId">Client identifier</param>
    private void ProcessCompleteMessages(StringBuilder messageBuffer, string clientId)
    {
        var bufferContent = messageBuffer.ToString();
        messageBuffer.Clear();

        var messages = bufferContent.Split(
            [_messageDelimiter], StringSplitOptions.RemoveEmptyEntries);

        // Process all complete messages (all but the last one might be incomplete)
        for (int i = 0; i < messages.Length - 1; i++)
        {
            QueueMessageForProcessing(messages[i], clientId);
        }

        // Keep incomplete message in buffer
        if (messages.Length > 0 && !bufferContent.EndsWith(_messageDelimiter))
        {
            messageBuffer.Append(messages[^1]);
        }
        else if (messages.Length > 0)
        {
            // Process last message if buffer ended with delimiter
            QueueMessageForProcessing(messages[^1], clientId);
        }
    }

    /// <summary>
    /// Queues a message for processing by all registered handlers
    /// </summary>
    /// <param name="messageText">The raw message text (JSON)</param>
    /// <param name="clientId">Client identifier</param>
    private void QueueMessageForProcessing(string messageText, string clientId)
    {
        try
        {
            var message = TryDeserializeJson(messageText);
            if (message == null)
            {
                _logger.LogWarning("Received null message from client {ClientId}", clientId);
                return;
            }

            // Queue the message for the processor
            if (!_messageChannel.Writer.TryWrite((message, clientId)))
            {
                _logger.LogWarning(
                    "Message channel is full, waiting to queue message from client {ClientId}",
                    clientId);
                _messageChannel.Writer.WriteAsync((message, clientId)).AsTask().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error queuing message from client {ClientId}: {MessageText}",
                clientId, messageText);
        }
    }

    /// <summary>
    /// Continuously processes messages from the queue
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    private async Task ProcessMessageQueueAsync(CancellationToken cancellationToken)
    {
        var processorStartMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Message processor started for pipe: {_pipeName}"
            : "Message processor started";
        _logger.LogInformation(processorStartMessage);

        try
        {
            await foreach (var (message, clientId) in _messageChannel.Reader
                .ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Add timeout for message processing to prevent stuck operations
                using var processingTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                processingTimeout.CancelAfter(TimeoutConfiguration.MessageProcessingTimeoutMs);
                try
                {
                    await ProcessReceivedMessage(message, clientId).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (processingTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    _logger.LogError("Message processing timed out after {TimeoutMs}ms", TimeoutConfiguration.MessageProcessingTimeoutMs);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error processing message from client {ClientId}", clientId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Message processing cancelled during shutdown");
        }
        catch (Exception ex)
        {
            var processorErrorMessage = _logger.IsEnabled(LogLevel.Debug)
                ? $"Error in message processor for pipe: {_pipeName}"
                : "Error in message processor";
            _logger.LogError(ex, processorErrorMessage);
        }

        var processorStopMessage = _logger.IsEnabled(LogLevel.Debug)
            ? $"Message processor stopped for pipe: {_pipeName}"
            : "Message processor stopped";
        _logger.LogInformation(processorStopMessage);
    }

    /// <summary>
    /// Processes a received message by raising events
    /// </summary>
    /// <param name="message">The deserialized message</param>
    /// <param name="clientId">The client identifier</param>
    protected virtual async Task ProcessReceivedMessage(T message, string clientId)
    {
        try
        {
            _logger.LogInformation("Server processing message from client {ClientId}", clientId);
            SafeInvokeEvent(MessageReceived, message, nameof(MessageReceived));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing message from client {ClientId}", clientId);
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Safely invokes an event handler, catching and logging any exceptions
    /// </summary>
    /// <typeparam name="T1">The type of the event arguments</typeparam>
    /// <param name="handler">The event handler to invoke</param>
    /// <param name="args">The event arguments</param>
    /// <param name="eventName">The name of the event for logging purposes</param>
    private void SafeInvokeEvent<T1>(EventHandler<T1>? handler, T1 args, string eventName)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {EventName} event handler", eventName);
        }
    }

    /// <summary>
    /// Safely invokes an event handler, catching and logging any exceptions
    /// </summary>
    /// <param name="handler">The event handler to invoke</param>
    /// <param name="args">The event arguments</param>
    /// <param name="eventName">The name of the event for logging purposes</param>
    private void SafeInvokeEvent(EventHandler? handler, EventArgs args, string eventName)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {EventName} event handler", eventName);
        }
    }
    #endregion
}

/// <summary>
/// Convenience class for NamedPipeServer using PipeMessage as the default message type
/// </summary>
public class NamedPipeServer : NamedPipeServer<PipeMessage>
{
    /// <summary>
    /// Initializes a new instance of the NamedPipeServer class with default PipeMessage type
    /// </summary>
    /// <param name="pipeName">The name of the named pipe</param>
    /// <param name="loggerProvider">Logger provider for creating loggers</param>
    /// <param name="channelOptions">Message queue channel options (bounded or unbounded)</param>
    /// <param name="maxServerInstances">Maximum number of server instances</param>
    /// <param name="bufferSize">Buffer size for messages</param>
    /// <param name="messageDelimiter">Message delimiter for framing</param>
    public NamedPipeServer(
        string pipeName,
        ILoggerProvider loggerProvider,
        ChannelOptions? channelOptions = null,
        int maxServerInstances = PipeDefaults.MaxServerInstances,
        int bufferSize = PipeDefaults.BufferSize,
        string messageDelimiter = PipeDefaults.MessageDelimiter)
        : base(pipeName, loggerProvider, channelOptions, maxServerInstances, bufferSize, messageDelimiter)
    {
    }
}
