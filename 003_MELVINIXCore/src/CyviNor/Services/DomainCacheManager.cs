/*
 * Keeps the split-tunneling domain list in a bindable collection that mirrors AppSettings, and
 * supplies an icon for each domain from a disk cache. Each cached icon is stored under the SHA-256
 * hex of the domain name. On a cache miss the icon is fetched from a favicon service URL, then
 * from an icon URL extracted from the site, and finally a resource image is used. LoadAsync fills
 * the collection from settings, raises LoadCompleted, and then loads all the logos concurrently.
 * AddAsync and RemoveAsync change the collection, copy it back into settings and ask for a
 * debounced save. The static lookup keeps a task per domain in a concurrent dictionary until that
 * task finishes.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using CyviNor.Common.Extensions;
using CyviNor.Common.Utils;
using CyviNor.Model;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using UILib.Utils;

namespace CyviNor.Services;

public class DomainCacheManager : BindableProperty
{
    // Keep this constant in sync with ApplicationHelper.GetDomainImagesCacheDirectoryPath()
    private const string IconsCacheDirectory = "DomainIconsCache";
    /// <summary>
    /// Inserted into the favicon service URL format as the requested icon size.
    /// </summary>
    private const int PreferredIconSize = 32;

    private static readonly SHA256 _shaHash = SHA256.Create();
    private static readonly string _domainImagesCacheDirectory = ApplicationHelper.GetFolderPath(AppFolder.DomainIcons);
    /// <summary>
    /// Per-domain icon lookups; each entry is removed in the finally block of the internal lookup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<ImageSource>> _faviconTaskCache = new();

    private readonly ConcurrentSmartCollection<DomainDetails> _domainCache = new();
    private readonly AppSettingsManager _settingsManager;
    /// <summary>
    /// Static but assigned by the constructor; the static icon methods log through it, so a manager
    /// must be constructed before they are called.
    /// </summary>
    private static ILogger _logger;

    internal event Action LoadCompleted;
    internal event Action DomainListChanged;

    public DomainCacheManager(ILoggerProvider loggerProvider, AppSettingsManager settingsManager)
    {
        _logger = loggerProvider.CreateLogger("DomainCacheManager");
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// A blank domain is logged and gives null; otherwise the task GetOrAdd returns for the domain
    /// is awaited.
    /// </summary>
    public static async Task<ImageSource> GetCachedOrDownloadDomainIconAsync(string domain, string defaultImageResourceKey = "UnknownDomain")
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            _logger.LogWarning("Unable to get domain logo - domain name is empty");
            return null;
        }

        var faviconTask = _faviconTaskCache.GetOrAdd(domain, GetCachedOrDownloadDomainIconInternalAsync(domain, defaultImageResourceKey));
        return await faviconTask;
    }

    /// <summary>
    /// A cache hit loads the file from disk; a miss downloads and caches. Exceptions are logged and
    /// then fall through to the default resource image, or to null when the key is empty. The
    /// finally block removes the domain's task entry so a later call starts a fresh lookup.
    /// </summary>
    internal static async Task<ImageSource> GetCachedOrDownloadDomainIconInternalAsync(string domain, string defaultImageResourceKey = "UnknownDomain")
    {
        try
        {
            // The cache file name is the 64 uppercase hex characters of the SHA-256 of the domain
            // text. Names that differ only in letter case therefore get different files.
            var logoPath = Path.Combine(_domainImagesCacheDirectory, GetSha256Hash(domain));
            if (File.Exists(logoPath))
            {
                return await ImageHelper.LoadImageAsync(logoPath);
            }

            return await GetAndSaveDomainLogo(domain, defaultImageResourceKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to load domain logo for " + domain);
        }
        finally
        {
            _faviconTaskCache.TryRemove(domain, out _);
        }

        if (string.IsNullOrEmpty(defaultImageResourceKey))
        {
            _logger.LogWarning("Unable to get default domain logo - Default image resource key is empty");
            return null;
        }

        // Application resources are read on the display thread because this method can be resumed
        // on another thread.
        return UIHelper.RunOnDisplayThread(() => Application.Current.Resources[defaultImageResourceKey] as ImageSource);
    }

    /// <summary>
    /// The list becomes available and LoadCompleted fires before any logo is fetched. A failure on
    /// one domain is logged without stopping the others.
    /// </summary>
    internal async Task LoadAsync()
    {
        try
        {
            _domainCache.Clear();
            _domainCache.AddRange(_settingsManager.Settings.SplitTunneling.Domains);
            LoadCompleted?.Invoke();

            var loadingLogosTasks = _settingsManager.Settings.SplitTunneling.Domains.Select(async domain =>
            {
                try
                {
                    var logoPath = Path.Combine(_domainImagesCacheDirectory, GetSha256Hash(domain.DisplayName));
                    // Each domain shows the placeholder until the cached or downloaded icon
                    // replaces it.
                    domain.Logo = Application.Current.Resources["UnknownDomain"] as ImageSource;
                    if (File.Exists(logoPath))
                    {
                        domain.Logo = await ImageHelper.LoadImageAsync(logoPath);
                    }
                    else
                    {
                        domain.Logo = await GetAndSaveDomainLogo(domain.DisplayName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to load domain logo for " + domain.DisplayName);
                }
            });

            await Task.WhenAll(loadingLogosTasks);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to load domain logo");
        }
    }

    /// <summary>
    /// The domain is saved to settings before its logo is fetched, so it is kept even if the
    /// download fails; the download runs on the thread pool.
    /// </summary>
    internal async Task AddAsync(DomainDetails domain)
    {
        _domainCache.Add(domain);
        SaveCache();
        DomainListChanged?.Invoke();

        domain.Logo = await Task.Run(async () => await GetAndSaveDomainLogo(domain.DisplayName));
    }

    /// <summary>
    /// Deletes the cached icon files on the thread pool, logging a failure for each domain
    /// separately, then removes the domains from the collection and saves.
    /// </summary>
    internal async Task RemoveAsync(DomainDetails[] domains)
    {
        await Task.Run(() =>
        {
            foreach (var domain in domains)
            {
                try
                {
                    var domainHash = GetSha256Hash(domain.DisplayName);
                    var logoPath = Path.Combine(_domainImagesCacheDirectory, domainHash ?? "");
                    if (File.Exists(logoPath))
                        File.Delete(logoPath);
                }
                catch (Exception ex)
                {
                    var err = "Error while removing domain " + domain.DisplayName + " cache";
                    _logger.LogError(ex, err);
                }
            }
        });

        _domainCache.RemoveRange(domains);
        SaveCache();
    }

    internal bool Contains(string domainName)
    {
        // Matching ignores case, unlike the hash used for icon file names.
        return _domainCache.Any(a => string.Equals(a.DisplayName, domainName, StringComparison.OrdinalIgnoreCase));
    }

    internal CollectionViewSource CreateViewSource()
    {
        // Bound to the live collection, so later adds and removes show up in the view.
        return new CollectionViewSource { Source = _domainCache };
    }

    /// <summary>
    /// The service URL result is used if not null; otherwise an icon URL is extracted from the site
    /// and tried. After that comes the default resource, or null. An exception, such as a malformed
    /// URI, is logged and gives null, not the default image.
    /// </summary>
    private async static Task<ImageSource> GetAndSaveDomainLogo(string domain, string defaultImageResourceKey = "UnknownDomain")
    {
        try
        {
            if (!Directory.Exists(_domainImagesCacheDirectory))
                _ = Directory.CreateDirectory(_domainImagesCacheDirectory);

            var imageFileName = GetSha256Hash(domain);

            var domainIconUrl = string.Format(Strings.FavIconAPIUrl, PreferredIconSize, domain);
            var cacheFilePath = Path.Combine(_domainImagesCacheDirectory, imageFileName ?? "");
            var iconImageSource = await ImageHelper.SaveAndLoadImageWithErrorHandlingAsync(new Uri(domainIconUrl), cacheFilePath);
            if (iconImageSource != null)
                return iconImageSource;

            var icon = await DomainDetailsExtensions.ExtractDomainIconUrl(domain);
            iconImageSource = await ImageHelper.SaveAndLoadImageWithErrorHandlingAsync(new Uri(icon), cacheFilePath);
            return iconImageSource
                ?? (string.IsNullOrEmpty(defaultImageResourceKey) ? null : UIHelper
                    .RunOnDisplayThread(() => Application.Current.Resources[defaultImageResourceKey] as ImageSource));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to download website icon");
        }

        return null;
    }

    private static string GetSha256Hash(string input)
    {
        byte[] domainHash = _shaHash.ComputeHash(Encoding.UTF8.GetBytes(input));
        // Uppercase hex, two characters for each of the 32 hash bytes.
        return Convert.ToHexString(domainHash);
    }

    private void SaveCache()
    {
        // The whole collection is copied into settings as an array, then a debounced save is
        // requested.
        _settingsManager.Settings.SplitTunneling.Domains = _domainCache.ToArray();
        _settingsManager.Save();
    }
}
