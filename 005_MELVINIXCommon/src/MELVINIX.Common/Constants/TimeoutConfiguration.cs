namespace MELVINIX.Common.Constants;

/// <summary>
/// Centralized timeout and delay configurations for the installer system
/// </summary>
public static class TimeoutConfiguration
{
    // Named Pipe Communication Timeouts
    /// <summary>Default timeout for named pipe operations</summary>
    public const int DefaultTimeoutMs = 30000;
    
    /// <summary>Timeout for installation-related pipe communications</summary>
    public const int InstallationTimeoutMs = 2700000; // 45 minutes

    /// <summary>Timeout for download operations</summary>
    public const int DownloadTimeoutMs = 1800000; // 30 minutes

    /// <summary>Timeout for uninstallation operations</summary>
    public const int UninstallTimeoutMs = 300000; // 5 minutes

    /// <summary>Named pipe connection establishment timeout</summary>
    public const int ConnectionTimeoutMs = 10000;

    /// <summary>Heartbeat timeout for maintaining connections</summary>
    public const int HeartbeatTimeoutMs = 5000;

    /// <summary>Graceful shutdown timeout for services</summary>
    public const int ShutdownTimeoutMs = 30000;

    /// <summary>Named pipe operation timeout for general communications</summary>
    public const int PipeOperationTimeoutMs = 5000;

    // General Retry and Delay Configuration
    /// <summary>Maximum number of retry attempts for failed operations</summary>
    public const int MaxRetryAttempts = 5;

    /// <summary>Base delay between retry attempts in milliseconds</summary>
    public const int RetryDelayMs = 1000;

    // Installation-Specific Retry Configuration
    /// <summary>Maximum retry attempts specifically for installation operations</summary>
    public const int MaxInstallRetryAttempts = 2;

    /// <summary>Delay between installation retry attempts in milliseconds</summary>
    public const int InstallRetryDelayMs = 5000;

    /// <summary>Delay between installation status updates in seconds</summary>
    public const int InstallationStatusUpdateIntervalSeconds = 1;

    /// <summary>Initial delay before starting certain processes in milliseconds</summary>
    public const int ProcessStartupDelayMs = 2000;

    /// <summary>Maximum time to wait for long-running operations (45 minutes)</summary>
    public const int MaxOperationTimeoutMs = 2700000;

    /// <summary>Global safety timeout - absolute maximum time for any operation (50 minutes)</summary>
    public const int GlobalSafetyTimeoutMs = 3000000;

    /// <summary>Delay between operation retries (config download, etc.)</summary>
    public const int OperationRetryDelayMs = 10000; // 10 seconds

    /// <summary>Error handling retry delay</summary>
    public const int ErrorRetryDelayMs = 5000; // 5 seconds for error handling retries

    /// <summary>Health check interval during monitoring</summary>
    public const int HealthCheckIntervalMs = 20000; // 20 seconds for periodic health checks

    /// <summary>Process termination wait timeout during cleanup</summary>
    public const int ProcessTerminationTimeoutMs = 3000;

    /// <summary>Message processing timeout - maximum time to process a single message</summary>
    public const int MessageProcessingTimeoutMs = 30000; // 30 seconds

    /// <summary>Disposal wait timeout during cleanup operations</summary>
    public const int DisposalWaitTimeoutMs = 5000;
}
