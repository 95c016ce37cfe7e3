/*
 * Enumerates the shell known folder identified by _appsFolderId through the Windows API Code Pack
 * and returns its entries either as parsing-name strings or as ShellObject instances. Each
 * enumeration runs on a thread-pool task. The lookup by parsing name builds on the full list and
 * picks the first case-insensitive match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAPICodePack.Shell;

namespace MELVINIX.Core.Helpers;

public static class AppsKnownFolderHelper
{
    private static readonly Guid _appsFolderId = new("{1e87508d-89c2-42f0-8a7e-645a0f50ca58}");
    private const string KnownFolderAppsFolderId = "{1e87508d-89c2-42f0-8a7e-645a0f50ca58}";

    /// <summary>
    /// Provides list of installed app's AppUserModelID
    /// </summary>
    /// <returns>List of Ids</returns>
    public static async Task<IList<string>> GetInstalledAppNames()
    {
        // The folder is walked inside Task.Run so the caller's thread is not held while the shell
        // enumerates every entry; each call re-reads the folder and nothing is cached.
        return await Task.Run(() =>
        {
            var knownFolder = KnownFolderHelper.FromKnownFolderId(_appsFolderId);
            var items = knownFolder.Select(app => app.ParsingName).ToList();
            return items;
        });
    }

    /// <summary>
    /// Provides list of installed apps as ShellObject.
    /// </summary>
    /// <returns>List of apps</returns>
    public static async Task<IList<ShellObject>> GetInstalledApps()
    {
        return await Task.Run(() =>
        {
            var knownFolder = KnownFolderHelper.FromKnownFolderId(_appsFolderId);
            var items = knownFolder.ToList();
            return items;
        });
    }

    public static async Task<ShellObject> GetInstalledAppByParsingName(string parsingName)
    {
        // Null or empty input returns null without enumerating the folder at all.
        if (string.IsNullOrEmpty(parsingName))
        {
            return default;
        }

        return await Task.Run(async () =>
        {
            var installedApps = await GetInstalledApps();
            // Comparison is ordinal and ignores case, so "msedge" matches "MSEdge"; when nothing
            // matches the result is null.
            var app = installedApps.FirstOrDefault(app => app.ParsingName.Equals(parsingName, StringComparison.OrdinalIgnoreCase));
            return app;
        });
    }
}
