/*
 * Records how one update download ended. Success sets the path and IsSucceeded, while Failed
 * stores the exception and the cancel flag.
 */
using MELVINIX.Updates.Interfaces;
using System;

namespace MELVINIX.Updates.Models;

/// <summary>
/// Represents the outcome of a download operation for a specific update.
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Neither factory sets Source, so it stays null unless assigned afterwards.
    /// </summary>
    public AppMonitorInfo? Source { get; set; }
    public IUpdateInfo? Update { get; set; }
    public string? DownloadedPath { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsSucceeded { get; set; }
    public Exception? Error { get; set; }

    public static DownloadResult Success(IUpdateInfo update, string downloadedPath) => new()
    {
        Update = update,
        DownloadedPath = downloadedPath,
        IsSucceeded = true,
    };

    /// <summary>
    /// Leaves DownloadedPath null, and Error may be null too.
    /// </summary>
    public static DownloadResult Failed(IUpdateInfo update, Exception? ex, bool isCancelled = false) => new()
    {
        Update = update,
        IsSucceeded = false,
        Error = ex,
        IsCancelled = isCancelled,
    };
}
