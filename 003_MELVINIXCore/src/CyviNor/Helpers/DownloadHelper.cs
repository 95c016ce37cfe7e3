using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CyviNor.Helpers;

/// <summary>
/// Downloads a file over HTTP into a local path.
/// </summary>
public static class DownloadHelper
{
    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="filePath"/>, overwriting it.
    /// </summary>
    /// <param name="timeoutMinutes">Time allowed for the whole download.</param>
    /// <returns>True when the file was downloaded; false when the server refused it.</returns>
    /// <exception cref="TimeoutException">The download took longer than <paramref name="timeoutMinutes"/>.</exception>
    public static async Task<bool> DownloadByUrl(int timeoutMinutes, string url, string filePath)
    {
        using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(timeoutMinutes));
        using HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        try
        {
            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            await using Stream source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using FileStream target = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await source.CopyToAsync(target, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException($"The download of {url} did not finish within {timeoutMinutes} minutes.");
        }
    }
}
