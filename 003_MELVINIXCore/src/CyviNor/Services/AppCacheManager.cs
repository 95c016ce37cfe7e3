/*
 * Keeps the user's split-tunneling application list, both as a plain list that is saved to
 * settings and as an observable collection bound to the view. LoadAsync rebuilds entries from the
 * persisted cache by matching them against installed shell items, AddAsync and RemoveAsync change
 * the list, and UpdateCacheAsync reconciles it with the apps that AppListProvider finds installed.
 * The edit methods do their list work and saving on a worker thread through Task.Run. After the
 * await they update the bound collection and raise LoadCompleted or ApplicationListChanged on the
 * caller's context. Both collections are changed together, and _internalCache is the one that
 * lookups and saving use.
 */
using MELVINIX.Common.Bindings;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CyviNor.Enums;
using CyviNor.Model;
using UILib.Utils;
using WPFLocalizeExtension.Engine;
using static MELVINIX.Core.Helpers.AppsKnownFolderHelper;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Assets;

#nullable enable
namespace CyviNor.Services;

public class AppCacheManager : BindableProperty
{
    /// <summary>
    /// Created from the provider under the category name "AppListProvider".
    /// </summary>
    private readonly ILogger _logger;
    private readonly AppSettingsManager _appSettingsManager;
    /// <summary>
    /// Observable copy handed to CreateViewSource; it is changed only after the matching
    /// _internalCache change has been made.
    /// </summary>
    private readonly ConcurrentSmartCollection<ApplicationDetails> _appCache = new();
    /// <summary>
    /// Working copy that SaveCache writes to settings and that the Contains, GetDetails and
    /// GetUnavailableApps lookups search.
    /// </summary>
    private readonly List<ApplicationDetails> _internalCache = new();

    private readonly ITelemetryService _telemetryService;

    #region Constructors

    public AppCacheManager(ILoggerProvider loggerProvider, AppSettingsManager appSettingsManager, ITelemetryService telemetryService)
    {
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
        _telemetryService = telemetryService;

        _logger = loggerProvider.CreateLogger("AppListProvider");
        _appSettingsManager = appSettingsManager;
#pragma warning disable MVVMTK0034 // Direct field reference to [ObservableProperty] backing field
        // Re-localizes cached entries when the culture changes; see OnLocalizationChanges.
        LocalizeDictionary.Instance.PropertyChanged += OnLocalizationChanges;
#pragma warning restore MVVMTK0034 // Direct field reference to [ObservableProperty] backing field
    }

    #endregion Constructors

    #region Events

    /// <summary>
    /// Raised once at the end of each LoadAsync, even when no cached entries were restored.
    /// </summary>
    internal event Action? LoadCompleted;

    /// <summary>
    /// Raised after AddAsync, RemoveAsync or UpdateCacheAsync changes the bound collection, but
    /// only when the change is not empty.
    /// </summary>
    internal event Action? ApplicationListChanged;

    #endregion Events

    #region Methods

    /// <summary>
    /// Rebuilds entries from the ApplicationCache array in settings. A cached entry with a matching
    /// installed shell item, or a file still at its Id path, is reloaded from that source. Any
    /// other entry is kept as stored, with IsExists false. Each result is selected and appended.
    /// </summary>
    internal async Task LoadAsync()
    {
        await Task.Run(async () =>
        {
            List<ApplicationDetails> appList = new();

            // The WebView2 shell object is added to the candidate list so cached WebView2 entries
            // can be matched like installed apps.
            IList<ShellObject> installedApps = await MELVINIX.Core.Helpers.AppsKnownFolderHelper.GetInstalledApps();
            ShellObject? edgeWebViewObject = await MELVINIX.Core.Helpers.WebView2Helper.GetWebViewShellObject();
            if (edgeWebViewObject != null)
            {
                installedApps.Add(edgeWebViewObject);
            }

            // A null ApplicationCache is treated as empty, so a first run saves an empty array.
            foreach (ApplicationDetails appDetails in _appSettingsManager.Settings.SplitTunneling.ApplicationCache ?? Enumerable.Empty<ApplicationDetails>())
            {
                try
                {
                    ShellObject? appShellSource = null;
                    // Installed shell items are tried before the Id path, so an installed match
                    // takes precedence.
                    ShellObject? appShellObject = GetShellObject(installedApps, appDetails);
                    if (appShellObject != null)
                    {
                        appShellSource = appShellObject;
                    } else if (File.Exists(appDetails.Id))
                    {
                        try
                        {
                            appShellSource = ShellObject.FromParsingName(appDetails.Id);
                        }
                        catch (Exception exc)
                        {
                            string message = $"Unable to create shell object. Id ={appDetails.Id}";
                            _logger?.LogError(exc, message);
                        }
                    }

                    // Marks the stored entry as missing. When a shell source was found, a freshly
                    // loaded entry replaces it; otherwise this flag stays on the kept entry.
                    appDetails.IsExists = false;
                    ApplicationDetails app = appShellSource != null
                        ? ApplicationDetails.Load(appShellSource, appDetails.Location == appDetails.Id)
                        : appDetails;

                    app.Select(true);
                    appList.Add(app);

                    appShellSource = null;
                }
                catch (Exception ex)
                {
                    // One failing entry is logged and skipped, and loading goes on with the rest.
                    _logger?.LogError(ex, "Error while loading application cache");
                }
            }

            if (appList.Any())
            {
                _internalCache.AddRange(appList);
            }

            // Saved even when nothing was restored, so entries that threw during loading are
            // dropped from settings.
            SaveCache();
        });

        if (_internalCache.Any())
        {
            // Runs after the await, on the caller's context, so the bound collection is not
            // changed from the worker thread.
            _appCache.Repopulate(_internalCache);
        }

        LoadCompleted?.Invoke();
    }

    /// <summary>
    /// Creates, selects and appends one entry per file path. Paths that yield no shell object or
    /// throw are skipped and logged. This overload does not check for duplicates.
    /// </summary>
    internal async Task AddAsync(string[] applicationPath)
    {
        List<ApplicationDetails> apps = new();
        await Task.Run(() =>
        {
            foreach (string location in applicationPath)
            {
                try
                {
                    ShellObject? shellObject = ShellObject.FromParsingName(location);
                    if (shellObject == null)
                    {
                        continue;
                    }

                    ApplicationDetails app = ApplicationDetails.Load(shellObject, true);
                    app.Select(true);
                    apps.Add(app);
                }
                catch (Exception ex)
                {
                    string message = $"Error while adding application to cache";
                    _logger?.LogError(ex, message);
                }
            }

            if (apps.Any())
            {
                _internalCache.AddRange(apps);
                SaveCache();
            }
        });

        if (apps.Any())
        {
            _appCache.AddRange(apps);
            ApplicationListChanged?.Invoke();
        }
    }

    /// <summary>
    /// Adds the given entries, skipping any whose Id is already in _internalCache (Id match ignores
    /// case). Added entries are selected first.
    /// </summary>
    internal async Task AddAsync(ApplicationDetails[] appDetails)
    {
        List<ApplicationDetails> apps = new();
        await Task.Run(() =>
        {
            foreach (ApplicationDetails app in appDetails)
            {
                if (!Contains(app))
                {
                    app.Select(true);
                    apps.Add(app);
                }
            }

            if (apps.Any())
            {
                _internalCache.AddRange(apps);
                SaveCache();
            }
        });

        if (apps.Any())
        {
            _appCache.AddRange(apps);
            ApplicationListChanged?.Invoke();
        }
    }

    /// <summary>
    /// Deselects and removes each entry from both collections. Settings are saved even for an empty
    /// array, but ApplicationListChanged fires only when something was passed.
    /// </summary>
    internal async Task RemoveAsync(ApplicationDetails[] apps)
    {
        await Task.Run(() =>
        {
            foreach (ApplicationDetails app in apps)
            {
                app.Select(false);
                _internalCache.Remove(app);
            }

            SaveCache();
        });

        if (apps.Any())
        {
            _appCache.RemoveRange(apps);
            ApplicationListChanged?.Invoke();
        }
    }

    /// <summary>
    /// Location match ignores case, so "C:\App.exe" and "c:\app.exe" count as the same entry.
    /// </summary>
    internal bool Contains(string location) => _internalCache.Any(a => string.Equals(a.Location, location, StringComparison.OrdinalIgnoreCase));

    internal bool Contains(ApplicationDetails details) => _internalCache.Any(a => string.Equals(a.Id, details.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null when no Id matches, ignoring case.
    /// </summary>
    internal ApplicationDetails GetDetails(string id) => _internalCache.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

#pragma warning disable U2U1013
    internal CollectionViewSource CreateViewSource() => new() { Source = _appCache };
#pragma warning restore U2U1013

    /// <summary>
    /// Marks entries whose Location file no longer exists with IsExists false and returns them;
    /// they stay in the cache.
    /// </summary>
    internal List<ApplicationDetails> GetUnavailableApps()
    {
        List<ApplicationDetails> lstInvalidApps = new();
        foreach (ApplicationDetails? app in _internalCache.Where(app => !File.Exists(app.Location)))
        {
            app.IsExists = false;
            lstInvalidApps.Add(app);
        }

        return lstInvalidApps;
    }

    /// <summary>
    /// Filters the bound collection rather than _internalCache, leaving out exceptApp by the !=
    /// operator.
    /// </summary>
    internal ApplicationDetails[] GetApplications(AppType type, ApplicationDetails? exceptApp = null)
        => _appCache.Where(app => app != exceptApp && app.Type == type).ToArray();

    internal bool Any(AppType type) => _appCache.Any(app => app.Type == type);

    /// <summary>
    /// Reconciles the cache with the currently installed apps. Entries that were not manually
    /// picked are replaced by the installed instance with the same Id (ordinal match), or
    /// invalidated if none exists. Example: cache {A manual, B, W1 web app}, active {B, W2 web
    /// app}. A is kept, B is swapped for the active instance, and W1 is invalidated and then
    /// removed. W2 is added only if the bound collection still holds a web app after that removal.
    /// </summary>
    internal async Task UpdateCacheAsync(ApplicationDetails[] activeApps)
    {
        bool isCacheModified = false;
        await Task.Run(() =>
        {
            for (int i = 0; i < _internalCache.Count; ++i)
            {
                ApplicationDetails app = _internalCache[i];
                // Manually picked entries are left untouched and never invalidated here.
                if (app.IsManuallyPicked)
                {
                    continue;
                }

                ApplicationDetails? activeApp = activeApps.FirstOrDefault(activeApp => activeApp.Id == app.Id);
                if (activeApp != null)
                {
                    isCacheModified = true;
                    activeApp.Select(true);
                    // Replaces the entry in place, so its position in the list is kept.
                    _internalCache[i] = activeApp;
                    continue;
                }
                else
                {
                    app.Invalidate();
                }
            }

            if (isCacheModified)
            {
                SaveCache();
            }
        });

        // remove excess apps
        ApplicationDetails[] removedApps = _internalCache.ExceptBy(activeApps.Select(app => app.Id), app => app.Id)
                                                         .Where(app => app.Type == AppType.WindowsWebApp)
                                                         .ToArray();
        // Only WindowsWebApp entries are dropped when no longer installed; other missing types
        // stay, invalidated.
        if (removedApps.Any())
        {
            await RemoveAsync(removedApps);
        }

        // add new apps
        ApplicationDetails[] newApps = activeApps.ExceptBy(_internalCache.Select(app => app.Id), app => app.Id)
                                                 .Where(app => app.Type == AppType.WindowsWebApp)
                                                 .ToArray();
        if (newApps.Any())
        {
            // Checked after the removal above, so new web apps join only when at least one web app
            // is already in the bound collection.
            bool hasWebApps = Any(AppType.WindowsWebApp);
            if (hasWebApps)
            {
                await AddAsync(newApps);
            }
        }

        if (isCacheModified)
        {
            // Refreshes the bound collection because in-place swaps in _internalCache are not seen
            // by it.
            _appCache.Repopulate(_internalCache);
        }
    }

    /// <summary>
    /// Writes a snapshot array of _internalCache into settings and asks the manager to save with
    /// saveNow false.
    /// </summary>
    private void SaveCache()
    {
        _appSettingsManager.Settings.SplitTunneling.ApplicationCache = _internalCache.ToArray();
        _appSettingsManager.Save(saveNow: false);
    }

    /// <summary>
    /// An async void event handler, so the caller does not wait for the refresh. It reacts only to
    /// the "Culture" property change.
    /// </summary>
    private async void OnLocalizationChanges(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals("Culture"))
        {
            await Task.Run(() =>
            {
                foreach (ApplicationDetails? cachedApp in _internalCache)
                {
                    // refresh localization
                    cachedApp.Refresh();
                }
            });
        }
    }

    /// <summary>
    /// Finds the installed shell item for a cached entry among items whose ParsingName equals its
    /// Id. An item whose loaded Location matches (ignoring case) is returned at once. Otherwise the
    /// last item with the same Type and a supported file extension is returned, or null.
    /// </summary>
    private ShellObject? GetShellObject(IList<ShellObject> appList, ApplicationDetails cachedApp)
    {
        ShellObject? bestMatchedApp = null;
        List<ShellObject>? partialMatchedApps = appList?.Where(app => app != null && app.ParsingName == cachedApp.Id)
                                    .ToList();
        // Where never yields null, so this branch is taken only when appList itself is null.
        if (partialMatchedApps == null)
        {
            return bestMatchedApp;
        }

        foreach (ShellObject app in partialMatchedApps)
        {
            try
            {
                ApplicationDetails appDetails = ApplicationDetails.Load(app, false);
                if (appDetails?.Location?.Equals(cachedApp.Location, StringComparison.OrdinalIgnoreCase) == true)
                {
                    // exact match
                    return app;
                } else if (appDetails != null && appDetails.Type == cachedApp.Type)
                {
                    string extension = Path.GetExtension(appDetails.Location);
                    if (SplitTunnelingApplication.IsSupportedExtension(extension))
                    {
                        // partial match
                        bestMatchedApp = app;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing candidate is logged and the remaining candidates are still tried.
                _logger?.LogError(ex, "Error while getting the shell object of " + cachedApp?.Id);
            }
        }

        return bestMatchedApp;
    }

    #endregion Methods
}
