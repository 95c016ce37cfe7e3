/*
 * Contract for an app-specific update source. It checks a URL for updates against an installed
 * version, downloads a chosen update while reporting progress, and lists all update items; every
 * call accepts cancellation.
 */
using MELVINIX.Updates.Models;

namespace MELVINIX.Updates.Interfaces
{
    public interface IUpdateProvider
    {
        public string AppName { get; }

        Task<IUpdateInfo[]> CheckForUpdateAsync(string url, Version installedVersion, CancellationToken cancellationToken);

        Task<DownloadResult> DownloadUpdateAsync(
            IUpdateInfo update,
            IProgress<DownloadProgressEventArgs> progressReporter,
            CancellationToken cancellationToken);

        Task<IUpdateInfo[]> GetAllUpdateItemsAsync(string url, Version installedVersion, CancellationToken cancellationToken);
    }
}
