namespace MELVINIX.Common.Constants;

/// <summary>
/// Default constants for named pipe communication
/// </summary>
public static class PipeDefaults
{
    /// <summary>
    /// Default pipe name for orchestrator communication
    /// </summary>
    public const string OrchestratorPipeName = "CyviNor-VPN-Orchestrator";

    /// <summary>
    /// Maximum number of concurrent pipe server instances (-1 for unlimited)
    /// </summary>
    public const int MaxServerInstances = -1;

    /// <summary>
    /// Default timeout for pipe operations in milliseconds
    /// </summary>
    public const int DefaultTimeoutMs = TimeoutConfiguration.DefaultTimeoutMs;

    /// <summary>
    /// Default number of retry attempts for failed operations
    /// </summary>
    public const int DefaultRetryAttempts = 3;

    /// <summary>
    /// Delay between retry attempts in milliseconds
    /// </summary>
    public const int RetryDelayMs = TimeoutConfiguration.RetryDelayMs;

    /// <summary>
    /// Buffer size for pipe communications
    /// </summary>
    public const int BufferSize = 4096;

    /// <summary>
    /// Maximum message size in bytes
    /// </summary>
    public const int MaxMessageSize = 1048576; // 1MB

    /// <summary>
    /// Message delimiter for framing pipe messages
    /// </summary>
    public const string MessageDelimiter = "\n";
}
