/*
 * Fetches an appcast XML feed over HTTP, turns its items into update entries, and downloads a
 * chosen update's installer into the temp folder with retries. Checking runs CheckForUpdateAsync
 * or GetAllUpdateItemsAsync, then GetAllUpdateItemsAsync_Internal, then DownloadAppCastDataAsync
 * (two tries) and DeserializeAsync. Downloading runs DownloadUpdateAsync, then
 * DownloadFileWithRetryAsync (up to five tries on transient transport errors), then
 * DownloadFileAsync_Internal, which streams the body to disk and reports progress. Every instance
 * shares one static HttpClient set up in the static constructor, and each instance holds only an
 * app name and a logger.
 */
using MELVINIX.Common.Helpers;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace MELVINIX.Updates.Providers.Sparkle;

internal partial class AppCastXmlUpdateProvider : IUpdateProvider
{
    /// <summary>
    /// The read buffer is 256 KiB, so each InProgress report covers at most this many new bytes.
    /// </summary>
    private const int BufferSize = 262144;
    /// <summary>
    /// This counts the first try, so there are at most four backoff waits; the base and cap below
    /// are handed in milliseconds to RetryHelper.CalculateExponentialBackoff.
    /// </summary>
    private const int MaxDownloadAttempts = 5;
    private const int DownloadRetryBaseDelayMs = 6000;
    private const int MaxDownloadRetryDelayMs = 45000;

    private readonly ILogger _logger;
    private readonly string _appName;

    static AppCastXmlUpdateProvider()
    {
        // 30 × 60 × 1000 ms is 30 minutes. When it elapses, the call fails with an
        // OperationCanceledException even though the caller's token is not cancelled.
        _httpClient = new()
        {
            Timeout = TimeSpan.FromMilliseconds(30 * 60 * 1000)
        };
        // Connections are kept alive for reuse, and the User-Agent header added here goes out with
        // every request from every instance.
        _httpClient.DefaultRequestHeaders.ConnectionClose = false;
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "CyviNor-XmlAppUpdate");
    }

    /// <summary>
    /// A null name or logger throws at once. The name is stamped on every parsed update and passed
    /// to the download file-name helper.
    /// </summary>
    public AppCastXmlUpdateProvider(string appName, ILogger logger)
    {
        _appName = appName ?? throw new ArgumentNullException(nameof(appName));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string AppName => _appName;

    /// <summary>
    /// Keeps only entries whose Version is greater than installedVersion: with 2.1 installed, feed
    /// items 2.0, 2.1 and 2.2 yield just 2.2. Cancellation through the token gives an empty array,
    /// while other failures are logged and rethrown.
    /// </summary>
    public async Task<IUpdateInfo[]> CheckForUpdateAsync(string url, Version installedVersion, CancellationToken cancellationToken)
    {
        var updates = Array.Empty<IUpdateInfo>();
        try { updates = await GetAllUpdateItemsAsync_Internal(url, installedVersion, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while downloading app cast xml file");
            throw;
        }

        return updates
            .Where(item => item.Version > installedVersion)
            .ToArray();
    }

    /// <summary>
    /// Resolves the installer URL, downloads it and reports Started, then InProgress events, then
    /// exactly one of Completed, Cancelled or Failed. A null update, a blank app name or a missing
    /// URL throws before anything is reported.
    /// </summary>
    public async Task<DownloadResult?> DownloadUpdateAsync(IUpdateInfo update, IProgress<DownloadProgressEventArgs>? progressReporter, CancellationToken cancellationToken)
    {
        DownloadProgressEventArgs? progressArgs = null;
        DownloadResult? downloadResult = null;
        Exception? lastException = null;

        ArgumentNullException.ThrowIfNull(update);

        if (string.IsNullOrWhiteSpace(update.AppName))
        {
            throw new InvalidOperationException("Invalid app name in update info.");
        }

        // Takes the first product whose Name matches the update's AppName, ignoring case. A null
        // suite, a null product list or no match leaves the URL null.
        var downloadUrl = update.ProductSuitInfo?.Products?.FirstOrDefault(product => product.Name.Equals(update.AppName, StringComparison.OrdinalIgnoreCase))?.Url;

        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new InvalidOperationException("Invalid download Url or update info does not have update for.");
        }

        // The file name is derived from the URL by the shared helper, using this provider's app
        // name and ".exe", and the file is placed in the user's temp directory.
        var fileName = downloadUrl.GetSecureFileNameFromUrl(_appName, ".exe", _logger);
        var destinationPath = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            progressReporter?.Report(DownloadProgressEventArgs.Started(update));

            await DownloadFileWithRetryAsync(update, downloadUrl, destinationPath, progressReporter, cancellationToken);

            downloadResult = DownloadResult.Success(update, destinationPath);
            progressArgs = DownloadProgressEventArgs.Completed(update, downloadResult);
        }
        catch (OperationCanceledException)
        {
            // Both token cancellation and the client timeout land here and are reported as
            // Cancelled. lastException is still null, so the failure block below is skipped.
            downloadResult = DownloadResult.Failed(update, lastException, isCancelled: true);
            progressArgs = DownloadProgressEventArgs.Cancelled(update);
            _logger.LogInformation("Download timed out or was canceled.");
        }
        catch (HttpRequestException ex)
        {
            lastException = ex;
            _logger.LogError(ex, "HTTP error while downloading file");
        }
        catch (IOException ex)
        {
            lastException = ex;
            _logger.LogError(ex, "File I/O error");
        }
        catch (Exception ex)
        {
            lastException = ex;
            _logger.LogError(ex, "Unexpected error while downloading file");
        }

        // Only the three error catches above set this. They share one path that reports Failed,
        // returns a failed result carrying the exception and deletes any partly written file.
        if (lastException != null)
        {
            progressArgs = DownloadProgressEventArgs.Failed(lastException, update);
            downloadResult = DownloadResult.Failed(update, lastException);
            destinationPath.CleanupFile(_logger);
        }

        progressReporter?.Report(progressArgs);

        return downloadResult;
    }

    /// <summary>
    /// Uses the same fetch and cancellation handling as CheckForUpdateAsync, but with no version
    /// filter, so older and equal versions are returned too.
    /// </summary>
    public async Task<IUpdateInfo[]> GetAllUpdateItemsAsync(string url, Version installedVersion, CancellationToken cancellationToken)
    {
        var updates = Array.Empty<IUpdateInfo>();
        try { updates = await GetAllUpdateItemsAsync_Internal(url, installedVersion, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while downloading app cast xml file");
            throw;
        }

        return updates;
    }

    /// <summary>
    /// Keeps each feed item that has a ProductSuit.Version and stamps it with this provider's
    /// AppName and the given installed version. A cancelled fetch, an empty body or XML that fails
    /// to parse all give an empty array.
    /// </summary>
    private async Task<IUpdateInfo[]> GetAllUpdateItemsAsync_Internal(string url, Version installedVersion, CancellationToken cancellationToken)
    {
        var updates = new List<IUpdateInfo>();
        string? appCastString = null;
        try { appCastString = await DownloadAppCastDataAsync(url, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while downloading app cast xml file");
            throw;
        }

        if (string.IsNullOrWhiteSpace(appCastString))
        {
            return updates.ToArray();
        }

        var appcastRss = await DeserializeAsync(appCastString);
        var appCastItems = appcastRss?.Channel?.Items;

        if (appCastItems != null)
        {
            foreach (var item in appCastItems ?? [])
            {
                if (item?.ProductSuit?.Version != null)
                {
                    var updateInfo = new AppCastXmlUpdateInfo(item) { AppName = AppName, InstalledVersion = installedVersion };
                    updates.Add(updateInfo);
                }
            }
        }

        return updates.ToArray();
    }

    /// <summary>
    /// Retries only failures that IsTransientTransportFailure accepts, and only while the token is
    /// uncancelled and fewer than MaxDownloadAttempts tries have run. Each retry starts again from
    /// byte zero in a newly created file.
    /// </summary>
    private async Task DownloadFileWithRetryAsync(IUpdateInfo update, string downloadUrl, string destinationFilePath, IProgress<DownloadProgressEventArgs>? progress, CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                await DownloadFileAsync_Internal(update, downloadUrl, destinationFilePath, progress, cancellationToken);
                break;
            }
            catch (Exception e) when (attempt < MaxDownloadAttempts
                                      && !cancellationToken.IsCancellationRequested
                                      && IsTransientTransportFailure(e))
            {
                var delayMs = RetryHelper.CalculateExponentialBackoff(attempt, DownloadRetryBaseDelayMs, MaxDownloadRetryDelayMs);
                _logger.LogWarning(e,
                    "Update download attempt {Attempt}/{MaxAttempts} failed with a transient transport error ({SocketError}). Retrying in {Delay}ms...",
                    attempt, MaxDownloadAttempts, FindSocketError(e), delayMs);
                // The partial file is deleted before the wait. A cancellation during Task.Delay
                // throws OperationCanceledException out of this method.
                destinationFilePath.CleanupFile(_logger);
                await Task.Delay(delayMs, cancellationToken);
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                // This is reached for non-transient errors or on the fifth attempt. When the token
                // is cancelled neither catch matches, so the exception leaves without being logged
                // here.
                _logger.LogWarning(e, "Update download attempt {Attempt}/{MaxAttempts} failed and will not be retried ({Reason}).",
                    attempt, MaxDownloadAttempts, attempt >= MaxDownloadAttempts ? "attempts exhausted" : "not a transient transport error");
                throw;
            }

            attempt++;
        }
    }
    
    /// <summary>
    /// Walks the InnerException chain and returns the code of the first SocketException found, or
    /// null if there is none. It is used only in the retry log message.
    /// </summary>
    private System.Net.Sockets.SocketError? FindSocketError(Exception? exception)
    {
        for (var e = exception; e != null; e = e.InnerException)
        {
            if (e is System.Net.Sockets.SocketException se)
            {
                return se.SocketErrorCode;
            }
        }

        return null;
    }

    private async Task DownloadFileAsync_Internal(IUpdateInfo update, string downloadUrl, string destinationFilePath, IProgress<DownloadProgressEventArgs>? progress = null, CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead lets the body be streamed to disk rather than buffered in memory. A
        // non-success status throws HttpRequestException on the next line.
        using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        response.EnsureSuccessStatusCode();

        // When ContentLength is absent, no InProgress events are sent, but the bytes are still
        // written.
        var totalBytes = response.Content.Headers.ContentLength;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = File.Create(destinationFilePath);

        var buffer = new byte[BufferSize];
        long bytesReceived = 0;

        while (true)
        {
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);

            if (bytesRead <= 0) break;
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            bytesReceived += bytesRead;

            if (totalBytes.HasValue && progress != null)
            {
                // The percentage is truncated: 131072 of 262144 bytes gives 50, and 999 of 1000
                // gives 99, so 100 appears only once bytesReceived reaches the total.
                var percent = (int)((bytesReceived / (double)totalBytes.Value) * 100);
                progress.Report(DownloadProgressEventArgs.Progress(bytesReceived, totalBytes.Value, percent, update));
            }
        }
    }

    /// <summary>
    /// Blank input returns null without starting a task. Otherwise XmlSerializer runs on the thread
    /// pool, and a parse error is logged and returned as null instead of being thrown.
    /// </summary>
    private Task<AppCastRss?> DeserializeAsync(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return Task.FromResult<AppCastRss?>(null);
        }

        return Task.Run(() =>
        {
            try
            {
                var serializer = new XmlSerializer(typeof(AppCastRss));

                using var stringReader = new StringReader(xml);
                return serializer.Deserialize(stringReader) as AppCastRss;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during AppCastRss deserialization");
            }

            return null;
        });
    }

    /// <summary>
    /// Makes two GET attempts. After a first failure that is not token cancellation, it waits 1 s
    /// and then retries. On the second attempt only the cancellation catch can match, so any other
    /// error propagates to the caller.
    /// </summary>
    private async Task<string> DownloadAppCastDataAsync(string url, CancellationToken cancellationToken = default)
    {
        const int maxAttempts = 2;
        var delay = TimeSpan.FromSeconds(1);

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var response = await _httpClient.GetAsync(url, cancellationToken);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Download was canceled by request.");
                throw;
            }
            catch (OperationCanceledException ex) when (attempt < maxAttempts)
            {
                _logger.LogWarning(ex, "Download timed out. Attempt {Attempt}/{Max}. Retrying in {Delay}s...",
                    attempt, maxAttempts, delay.TotalSeconds);
            }
            catch (HttpRequestException e) when (attempt < maxAttempts)
            {
                _logger.LogWarning(e, "Network error while downloading. Attempt {Attempt}/{Max}. Retrying in {Delay}s...",
                    attempt, maxAttempts, delay.TotalSeconds);
            }
            catch (Exception e) when (attempt < maxAttempts)
            {
                _logger.LogWarning(e, "Unexpected error while downloading. Attempt {Attempt}/{Max}. Retrying in {Delay}s...",
                    attempt, maxAttempts, delay.TotalSeconds);
            }

            await Task.Delay(delay, cancellationToken);
            delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
        }

        return string.Empty;
    }

    /// <summary>
    /// Shared by all instances, so its timeout and default headers apply to every feed and
    /// installer request.
    /// </summary>
    private static readonly HttpClient _httpClient;
}
