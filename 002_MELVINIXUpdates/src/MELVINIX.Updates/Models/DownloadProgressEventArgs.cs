using MELVINIX.Common.Enums;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Updates.Interfaces;
using System;

namespace MELVINIX.Updates.Models;

/// <summary>
/// Event payload describing download/update progress and outcome for a specific update.
/// </summary>
public class DownloadProgressEventArgs : OperationProgressEventArgs<IUpdateInfo>
{
    /// <summary>
    /// Number of bytes received so far. Defaults to 0.
    /// </summary>
    public long BytesReceived { get; private set; }

    /// <summary>
    /// Total number of bytes expected for the update package. Defaults to 0.
    /// </summary>
    public long TotalBytesToReceive { get; private set; }

    /// <summary>
    /// Progress percentage in the range [0, 100]. Defaults to 0.
    /// </summary>
    public int ProgressPercentage { get; private set; }

    /// <summary>
    /// Operation result. Set when the download completes.
    /// </summary>
    public DownloadResult? Result { get; private set; }

    /// <summary>
    /// Each factory sets one phase. Fields it does not set keep their defaults, for example the
    /// byte counts stay 0 outside Progress.
    /// </summary>
    public static DownloadProgressEventArgs Started(IUpdateInfo update)
        => new()
        {
            Status = OperationPhase.Starting,
            ProgressInfo = update
        };

    /// <summary>
    /// The percentage comes from the caller as given. It is not recomputed from the byte counts.
    /// </summary>
    public static DownloadProgressEventArgs Progress(long bytesReceived, long totalBytesToReceive, int percentage, IUpdateInfo update)
        => new()
        {
            Status = OperationPhase.InProgress,
            BytesReceived = bytesReceived,
            TotalBytesToReceive = totalBytesToReceive,
            ProgressPercentage = percentage,
            ProgressInfo = update,
        };

    /// <summary>
    /// Always reports 100 percent, while BytesReceived and TotalBytesToReceive are left at 0.
    /// </summary>
    public static DownloadProgressEventArgs Completed(IUpdateInfo update, DownloadResult result)
        => new()
        {
            Status = OperationPhase.Completed,
            ProgressPercentage = 100,
            ProgressInfo = update,
            Result = result,
        };

    /// <summary>
    /// Carries the exception in Error and leaves Result null.
    /// </summary>
    public static DownloadProgressEventArgs Failed(Exception exception, IUpdateInfo update)
        => new()
        {
            Status = OperationPhase.Failed,
            Error = exception,
            ProgressInfo = update
        };

    public static DownloadProgressEventArgs Cancelled(IUpdateInfo update)
        => new()
        {
            Status = OperationPhase.Cancelled,
            ProgressInfo = update,
        };
}
