/*
 * Builds the list of installed applications that split tunneling can offer, from shell items plus
 * the WebView2 app, and exposes it to the view. LoadAsync collects and validates the apps,
 * replaces _internalCache, passes the same array to AppCacheManager.UpdateCacheAsync, and then
 * copies the result into the bound _appList. IsLoading is a bindable flag that also guards against
 * a second load starting. The lookup methods search _internalCache, and GetApplications searches
 * the bound list.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Helpers;
using MELVINIX.Assets;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CyviNor.Enums;
using CyviNor.Model;
using UILib.Utils;
using static MELVINIX.Core.Helpers.AppsKnownFolderHelper;

#nullable enable
namespace CyviNor.Services;

public class AppListProvider : BindableProperty
{
    private readonly ILogger _logger;
    private readonly ConcurrentSmartCollection<ApplicationDetails> _appList = new();
    /// <summary>
    /// Replaced wholesale by each successful load; it holds only apps that passed IsValid, plus
    /// WebView2.
    /// </summary>
    private readonly List<ApplicationDetails> _internalCache = new();
    private readonly AppCacheManager _appCacheManager;

    public bool IsLoading
    {
        get => this.Get<bool>();
        set => this.Set(value);
    }

    public AppListProvider(ILoggerProvider loggerProvider, AppCacheManager appCacheManager)
    {
        _logger = loggerProvider.CreateLogger("AppListProvider");
        _appCacheManager = appCacheManager;
    }

#pragma warning disable U2U1013
    internal CollectionViewSource CreateViewSource() => new() { Source = _appList };
#pragma warning restore U2U1013

    internal event Action? LoadCompleted;

    /// <summary>
    /// Throws on the first entry whose Id is not among the installed app names, or the WebView2 Id.
    /// The message is built from a localized string and the entry's display name. It returns
    /// normally only if every entry is still present.
    /// </summary>
    internal async Task AssertIfNotExist(ApplicationDetails[] appList)
    {
        var currentList = await MELVINIX.Core.Helpers.AppsKnownFolderHelper.GetInstalledAppNames();
        var edgeWebViewApp = await MELVINIX.Core.Helpers.WebView2Helper.GetWebViewApp();
        if (edgeWebViewApp != null)
        {
            currentList.Add(edgeWebViewApp.Id);
        }

        foreach (var item in appList)
        {
            if (!currentList.Contains(item.Id))
            {
                throw new Exception(string.Format(Strings.AppNotAvailableAnymore, item.DisplayName));
            }
        }
    }
    /// <summary>
    /// A Location must parse as an absolute file URI. Example: "C:\Tools\a.exe" is valid if the
    /// file exists and ".exe" is a supported extension. A directory is valid only for
    /// WindowsProgressiveWebApp. A missing path makes GetAttributes throw, which is logged and
    /// gives false.
    /// </summary>
    internal bool IsValid(ApplicationDetails details)
    {
        if (details is null || string.IsNullOrWhiteSpace(details.Id) || string.IsNullOrWhiteSpace(details.Location))
        {
            return false;
        }

        bool isValid = false;
        try
        {
            if (Uri.TryCreate(details.Location, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            {
                FileAttributes attributes = System.IO.File.GetAttributes(details.Location);
                if (!attributes.HasFlag(FileAttributes.Directory))
                {
                    if (System.IO.File.Exists(details.Location))
                    {
                        string extension = Path.GetExtension(details.Location);
                        isValid = SplitTunnelingApplication.IsSupportedExtension(extension);
                    }
                } else if (details.Type == AppType.WindowsProgressiveWebApp)
                {
                    isValid = true;
                }
            }
        }
        catch (Exception ex)
        {
            string message = $"AppListProvider::IsValid - {ex.Message} ({details.Location})";
            _logger?.LogError(message);
        }

        return isValid;
    }

    internal async Task LoadAsync()
    {
        // A call made while a load is running returns at once without raising LoadCompleted.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        try
        {
            ApplicationDetails[] installedApps = await GetApplicationsAsync();

            // update application list in cache for future use.
            await UpdateCache(installedApps);

            // update application cache
            await _appCacheManager.UpdateCacheAsync(installedApps);

            // Runs after AppCacheManager has reconciled, on the caller's context.
            _appList.Repopulate(_internalCache);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error while loading applications");
        }

        // Reset and LoadCompleted raised even when loading failed, because the catch above
        // swallows the exception.
        IsLoading = false;
        LoadCompleted?.Invoke();
    }

    /// <summary>
    /// Can return several entries, because Location is not unique; the match ignores case.
    /// </summary>
    internal ApplicationDetails[] GetDetails(string path) => _internalCache.Where(a => a.Location.Equals(path, StringComparison.InvariantCultureIgnoreCase)).ToArray();

    internal ApplicationDetails[] GetApplications(AppType type, ApplicationDetails[]? exceptApps = null)
        => _appList.Where(app => app.Type == type).Except(exceptApps ?? Array.Empty<ApplicationDetails>()).ToArray();

    internal ApplicationDetails? GetDetailsById(string id)
        => _internalCache.FirstOrDefault(a => a.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));

    /// <summary>
    /// Loads each installed shell item and keeps only entries that pass IsValid. A load failure is
    /// logged and the item skipped. The WebView2 app is appended afterwards without an IsValid
    /// check.
    /// </summary>
    private async Task<ApplicationDetails[]> GetApplicationsAsync()
    {
        List<ApplicationDetails> appList = new();
        await Task.Run(async () =>
        {
            IList<ShellObject> installedApps = await MELVINIX.Core.Helpers.AppsKnownFolderHelper.GetInstalledApps();
            foreach (ShellObject? app in installedApps)
            {
                ApplicationDetails? applicationItem = null;
                try
                {
                    applicationItem = ApplicationDetails.Load(app, false);
                    if (!IsValid(applicationItem))
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Exception while loading App " + app.ParsingName);
                }

                if (applicationItem != null)
                {
                    appList.Add(applicationItem);
                }

                applicationItem = null;
            }
        });

        // add on demand
        ApplicationDetails? edgeWebViewApp = await MELVINIX.Core.Helpers.WebView2Helper.GetWebViewApp();
        if (edgeWebViewApp != null)
        {
            appList.Add(edgeWebViewApp);
        }

        return appList.ToArray();
    }

    /// <summary>
    /// Replaces _internalCache on a worker thread.
    /// </summary>
    private async Task UpdateCache(ApplicationDetails[] newList)
    {
        await Task.Run(() =>
        {
            _internalCache.Clear();
            _internalCache.AddRange(newList);
        });
    }
}
