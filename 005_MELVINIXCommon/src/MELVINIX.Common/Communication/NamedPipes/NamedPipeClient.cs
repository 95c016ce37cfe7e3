using System.IO.Pipes;
using System.Text;
using Microsoft.Extensions.Logging;
using MELVINIX.Common.Helpers;

namespace MELVINIX.Common.Communication.NamedPipes;

/// <summary>
/// Named Pipe client that connects to a named pipe server with retry capabilities
/// </summary>
public class NamedPipeClient: IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _pendingResponses, which callers and the background reader both touch.
    /// </summary>
    private readonly object _lockObject = new();
    private readonly string _pipeName;
    private readonly int _timeoutMs;
    private readonly int _retryAttempts;
    private readonly int _retryDelayMs;
    private readonly int _bufferSize;
    private readonly string _messageDelimiter;
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// One permit, so a message's bytes, delimiter and flush finish before another send starts and
    /// frames never interleave.
    /// </summary>
    private readonly SemaphoreSlim _connectionSemaphore;
    /// <summary>
    /// Waiters for replies, keyed by CorrelationId. An entry lives only while
    /// SendMessageAndWaitForResponseAsync is running.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<PipeMessage>> _pendingResponses;
    private NamedPipeClientStream _pipeClient;
    private Task _readerTask;
    private bool _isConnected;
    private bool _disposed;

    /// <summary>
    /// Initializes a new Named Pipe client
    /// </summary>
    /// <param name="pipeName">Name of the pipe to connect to</param>
    /// <param name="loggerProvider">Logger provider</param>
    /// <param name="timeoutMs">Connection timeout in milliseconds</param>
    /// <param name="retryAttempts">Number of retry attempts on failure</param>
    /// <param name="retryDelayMs">Delay between retry attempts in milliseconds</param>
    /// <param name="bufferSize">Buffer size for reading messages</param>
    /// <param name="messageDelimiter">Message delimiter for message framing</param>
    public NamedPipeClient(string pipeName, ILoggerProvider loggerProvider, int timeoutMs = 30000, int retryAttempts = 3, int retryDelayMs = 1000,
        int bufferSize = 4096, string messageDelimiter = "\n")
    {
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            throw new ArgumentException("Pipe name cannot be null or empty", nameof(pipeName));
        }

        _pipeName = pipeName;
        _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
                      .CreateLogger(nameof(NamedPipeClient));
        _timeoutMs = timeoutMs;
        _retryAttempts = retryAttempts;
        _retryDelayMs = retryDelayMs;
        _bufferSize = bufferSize;
        // A null delimiter falls back to a newline. Sender and receiver both split on this exact
        // text.
        _messageDelimiter = messageDelimiter ?? "\n";
        _cancellationTokenSource = new CancellationTokenSource();
        _connectionSemaphore = new SemaphoreSlim(1, 1);
        _pendingResponses = [];
    }

    /// <summary>
    /// Event raised when a message is received from the server
    /// </summary>
    public event EventHandler<PipeMessage>? MessageReceived;

    /// <summary>
    /// Event raised when client successfully connects to the server
    /// </summary>
    public event EventHandler? Connected;

    /// <summary>
    /// Event raised when client disconnects from the server
    /// </summary>
    public event EventHandler? Disconnected;
    
    /// <summary>
    /// Gets whether the client is connected to the server
    /// </summary>
    public bool IsConnected => _isConnected && (_pipeClient?.IsConnected ?? false);

    /// <summary>
    /// Gets the pipe name this client connects to
    /// </summary>
    public string PipeName => _pipeName;

    /// <summary>
    /// Connects to the named pipe server with retry logic
    /// </summary>
    /// <param name="timeoutMs">Connection timeout in milliseconds (overrides default)</param>
    /// <param name="retryAttempts">Number of retry attempts (overrides default)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the connection operation</returns>
    public async Task ConnectAsync(int? timeoutMs = null, int? retryAttempts = null, CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NamedPipeClient));
        }

        // A client that was connected must call Disconnect before it can connect again.
        if (_isConnected)
        {
            throw new InvalidOperationException("Client is already connected");
        }

        var actualTimeoutMs = timeoutMs ?? _timeoutMs;
        var actualRetryAttempts = retryAttempts ?? _retryAttempts;

        // The pipe name is put in the log text only when Debug logging is enabled.
        var connectingMessage = _logger.IsEnabled(LogLevel.Debug) 
            ? $"Connecting to Named Pipe Server on pipe: {_pipeName}"
            : "Connecting to Named Pipe Server";
        _logger.LogInformation(connectingMessage);

        var attempt = 0;
        var exceptions = new List<Exception>();

        // retryAttempts counts total tries, not extra ones. With the defaults there are 3 tries
        // and 2 delays, so at most 3×30000 + 2×1000 = 92000 ms. Zero or less skips the loop and
        // throws at once.
        while (attempt < actualRetryAttempts)
        {
            attempt++;

            try
            {
                _logger.LogDebug("Connection attempt {Attempt} of {MaxAttempts}", attempt, actualRetryAttempts);

                // Create new pipe client for this attempt
                _pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

                // Create a timeout cancellation token
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout applies to each try. The caller's token can still cancel through the
                // link, and that is caught below as a failed try.
                timeoutCts.CancelAfter(actualTimeoutMs);

                // Attempt to connect
                await _pipeClient.ConnectAsync(timeoutCts.Token).ConfigureAwait(continueOnCapturedContext: false);

                if (_pipeClient.IsConnected)
                {
                    _isConnected = true;
                    var successMessage = _logger.IsEnabled(LogLevel.Debug) 
                        ? $"Successfully connected to Named Pipe Server on pipe: {_pipeName}"
                        : "Successfully connected to Named Pipe Server";
                    _logger.LogInformation(successMessage);

                    // Start background message reader (a Disconnect() cancelled the previous one)
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = new CancellationTokenSource();
                    }

                    // The reader loop runs only while _isConnected is true, so this must stay
                    // after the flag is set.
                    _readerTask = Task.Run(async () => await this.ReadMessagesAsync(_cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false), _cancellationTokenSource.Token);

                    Connected?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Connection attempt {Attempt} failed", attempt);
                exceptions.Add(ex);

                if (_pipeClient != null)
                {
                    try
                    {
                        await _pipeClient.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception disposeEx)
                    {
                        // Ignore dispose errors during retry cleanup
                        _logger.LogDebug(disposeEx, "Error disposing pipe client during retry cleanup");
                    }
                    _pipeClient = null;
                }

                // Wait before retrying (except for the last attempt)
                if (attempt < actualRetryAttempts)
                {
                    // A cancellation during this delay escapes the catch block as an
                    // OperationCanceledException and ends the retries.
                    await Task.Delay(_retryDelayMs, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // All retry attempts failed
        var aggregateException = new AggregateException(
            "Failed to connect to named pipe after multiple attempts",
            exceptions);

        var failureMessage = _logger.IsEnabled(LogLevel.Debug) 
            ? $"Failed to connect to Named Pipe Server on pipe {_pipeName} after {actualRetryAttempts} attempts"
            : $"Failed to connect to Named Pipe Server after {actualRetryAttempts} attempts";
        _logger.LogError(aggregateException, failureMessage);

        // Every try's exception is wrapped, whatever its kind, under a TimeoutException.
        throw new TimeoutException($"Failed to connect to named pipe '{_pipeName}' after {actualRetryAttempts} attempts", aggregateException);
    }
    
    /// <summary>
    /// Connects to the named pipe server with retry logic
    /// </summary>
    /// <param name="timeoutMs">Connection timeout in milliseconds (overrides default)</param>
    /// <param name="retryAttempts">Number of retry attempts (overrides default)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the connection operation</returns>
    public async Task ConnectAsync(int timeoutMs, int retryAttempts, CancellationToken cancellationToken = default)
    {
        // The casts select the nullable overload. Without them this call would resolve to itself.
        await this.ConnectAsync((int?)timeoutMs, (int?)retryAttempts, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a message to the server
    /// </summary>
    /// <param name="message">The message to send</param>
    /// <returns>Task representing the send operation</returns>
    public async Task SendMessageAsync(PipeMessage message)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Client is not connected to the server");
        }

        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NamedPipeClient));
        }

        await _connectionSemaphore
            .WaitAsync()
            .ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var messageJson = JsonHelper.Serialize(message);
            // The receiver splits on the delimiter, so the serialized payload must not contain
            // that text.
            var messageBytes = Encoding.UTF8.GetBytes(messageJson + _messageDelimiter);

            _logger.LogInformation("Client sending {MessageType} to server", message.MessageType);
            await _pipeClient.WriteAsync(messageBytes, 0, messageBytes.Length)
                .ConfigureAwait(continueOnCapturedContext: false);
            await _pipeClient
                .FlushAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while sending message in NamedPipeClient");
            throw;
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Sends a message to the server and waits for a correlated response
    /// </summary>
    /// <param name="message">The message to send</param>
    /// <param name="timeoutMs">Response timeout in milliseconds</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The response message</returns>
    public async Task<PipeMessage> SendMessageAndWaitForResponseAsync(PipeMessage message, int? timeoutMs = null,
        CancellationToken cancellationToken = default)
    {
        var actualTimeoutMs = timeoutMs ?? _timeoutMs;
        // The entry is registered before sending so a quick reply is not lost. A second call with
        // the same CorrelationId replaces the first waiter.
        var responseId = message.CorrelationId;

        var tcs = new TaskCompletionSource<PipeMessage>();
        lock (_lockObject)
        {
            _pendingResponses[responseId] = tcs;
        }

        try
        {
            await this
                .SendMessageAsync(message)
                .ConfigureAwait(continueOnCapturedContext: false);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(actualTimeoutMs);

            // Caller cancellation also ends this delay, so it surfaces as a TimeoutException too.
            var timeoutTask = Task.Delay(actualTimeoutMs, timeoutCts.Token);
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                throw new TimeoutException($"No response received within {actualTimeoutMs}ms for message {responseId}");
            }

            // Returns the reply, or throws TaskCanceledException if Dispose cancelled the waiter.
            return await tcs.Task;
        }
        finally
        {
            // The entry is always removed. A late reply then goes to MessageReceived instead.
            lock (_lockObject)
            {
                _pendingResponses.Remove(responseId);
            }
        }
        
    }

    /// <summary>
    /// Disconnects from the server
    /// </summary>
    public virtual void Disconnect()
    {
        if (!_isConnected)
        {
            return;
        }

        var disconnectingMessage = _logger.IsEnabled(LogLevel.Debug) 
            ? $"Disconnecting from Named Pipe Server on pipe: {_pipeName}"
            : "Disconnecting from Named Pipe Server";
        _logger.LogInformation(disconnectingMessage);

        // Cleared first so the reader loop stops and a second Disconnect call returns early.
        _isConnected = false;

        try
        {
            // The reader's finally block also raises Disconnected, so subscribers may see the
            // event twice.
            _cancellationTokenSource.Cancel();

            if (_readerTask != null && !_readerTask.IsCompleted)
            {
                // Waits at most 5 s. A cancelled reader can make Wait throw, which is caught
                // below.
                _readerTask.Wait(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception ex)
        {
            // Ignore errors during cancellation/shutdown
            _logger.LogDebug(ex, "Error waiting for reader task to complete");
        }

        try
        {
            _pipeClient?.Dispose();
        }
        catch (Exception ex)
        {
            // Ignore dispose errors during shutdown
            _logger.LogDebug(ex, "Error disposing pipe client");
        }

        _pipeClient = null;
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disposes the client and releases resources
    /// </summary>
    public virtual void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cleanup so a repeated Dispose returns at once.
        _disposed = true;

        try
        {
            this.Disconnect();

            lock (_lockObject)
            {
                foreach (var pendingResponse in _pendingResponses.Values)
                {
                    // Any caller still waiting for a reply gets a TaskCanceledException.
                    pendingResponse.TrySetCanceled();
                }

                _pendingResponses.Clear();
            }

            _connectionSemaphore?.Dispose();
            _cancellationTokenSource?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during NamedPipeClient disposal");
        }
    }

    /// <summary>
    /// Background task that reads messages from the pipe
    /// </summary>
    private async Task ReadMessagesAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[_bufferSize];
        var messageBuffer = new StringBuilder();
        // The decoder keeps state, so a multi-byte UTF-8 sequence split across two reads still
        // decodes. GetMaxCharCount(4096) is 4097, so one read's chars always fit.
        var decoder = Encoding.UTF8.GetDecoder();
        var charBuffer = new char[Encoding.UTF8.GetMaxCharCount(_bufferSize)];

        try
        {
            while (_isConnected && !cancellationToken.IsCancellationRequested)
            {
                var bytesRead = await _pipeClient.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Zero bytes means the server closed its end.
                if (bytesRead == 0)
                {
                    _logger.LogWarning("Pipe server closed the connection");
                    break;
                }

                var charCount = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);
                messageBuffer.Append(charBuffer, 0, charCount);

                // Process complete messages
                var remainingData = messageBuffer.ToString();
                messageBuffer.Clear();

                // RemoveEmptyEntries drops empty frames, such as two delimiters in a row.
                var messages = remainingData.Split([_messageDelimiter], StringSplitOptions.RemoveEmptyEntries);

                // Process all complete messages except the last one
                for (var i = 0; i < messages.Length - 1; i++)
                {
                    ProcessReceivedMessage(messages[i]);
                }

                // Keep the last part (might be incomplete) in the buffer
                if (messages.Length > 0 && !remainingData.EndsWith(_messageDelimiter))
                {
                    messageBuffer.Append(messages[^1]);
                }
                else if (messages.Length > 0)
                {
                    ProcessReceivedMessage(messages[^1]);
                }
            }
        }
        catch (Exception ex)
        {
            // Ignore cancellation exceptions
            if (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Error reading from named pipe");
            }
        }
        finally
        {
            // Runs on every exit, including end of stream, errors and cancellation.
            _isConnected = false;
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Processes a received message and routes it appropriately
    /// </summary>
    private void ProcessReceivedMessage(string messageText)
    {
        try
        {
            var message = JsonHelper.TryDeserializeJson<PipeMessage>(messageText);
            // Text that does not deserialize is dropped with a warning and never raised as an
            // event.
            if (message == null)
            {
                _logger.LogWarning("Received null message in ProcessReceivedMessage in NamedPipeClient.cs");
                return;
            }

            _logger.LogInformation("Client received {MessageType} from server", message.MessageType);

            // Check if this is a response to a pending request
            if (!string.IsNullOrEmpty(message.CorrelationId))
            {
                lock (_lockObject)
                {
                    if (_pendingResponses.TryGetValue(message.CorrelationId, out var tcs))
                    {
                        tcs.TrySetResult(message);
                        return;
                    }
                }
            }

            // Otherwise, raise the general message received event
            MessageReceived?.Invoke(this, message);
        }
        catch (Exception ex)
        {
            // This also catches exceptions from MessageReceived handlers, so one bad handler does
            // not stop the reader.
            _logger.LogError(ex, "Error processing received message: {MessageText}", messageText);
        }
    }
}
