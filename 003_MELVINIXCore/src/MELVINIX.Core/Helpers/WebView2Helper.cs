/*
 * Detects the WebView2 runtime and locates its executable by deriving a path from the MSEdge entry
 * of the installed-apps folder. GetWebView2Version asks the WebView2 environment for the available
 * browser version. GetWebViewExecutablePathAsync then finds the Edge app through
 * AppsKnownFolderHelper, climbs two folders up from its link target and descends into
 * EdgeWebView\Application\<version>. GetWebViewApp and GetWebViewShellObject wrap that path in
 * shell objects and return null whenever no path is found.
 */
using MELVINIX.Core.Extensions;
using CyviNor.Enums;
using CyviNor.Model;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MELVINIX.Core.Helpers;

public static class WebView2Helper
{
    public const string WebView2Name = "MSEdgeWebView2";
    public const string WebView2DisplayName = "Microsoft Edge WebView2";
    public const string MSEdgeParsingName = "MSEdge";
    public const string WebView2ExecutableFileName = "msedgewebview2.exe";

    /// <summary>
    /// True only when a non-empty version string came back, so any failure of the query counts as
    /// unavailable.
    /// </summary>
    public static bool IsWebView2RuntimeAvailable() => !string.IsNullOrEmpty(GetWebView2Version());

    public static string GetWebView2Version()
    {
        // Any exception from the WebView2 query is swallowed and reported as null, so callers
        // treat a failure like a missing runtime.
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return version;
        }
        catch
        {
        }

        return null;
    }

    public static async Task<string> GetWebViewExecutablePathAsync()
    {
        return await Task.Run(async () =>
        {
            string result = null;
            var webView2Version = GetWebView2Version();

            if (string.IsNullOrEmpty(webView2Version))
            {
                return result;
            }

            var edgeApp = await AppsKnownFolderHelper.GetInstalledAppByParsingName(MSEdgeParsingName);
            if (edgeApp != null)
            {
                var edgeDirectory = Path.GetDirectoryName(edgeApp.Properties.System.Link.TargetParsingPath.Value);
                // Example: with an Edge target of C:\X\Edge\Application\msedge.exe and version
                // 120.0, the directory is C:\X\Edge\Application, the two ".." steps reach C:\X,
                // and the result is C:\X\EdgeWebView\Application\120.0\msedgewebview2.exe.
                var webviewPath = Path.GetFullPath(Path.Combine(edgeDirectory, @"..\..\EdgeWebView\Application", webView2Version,
                    WebView2ExecutableFileName));
                // The derived path is returned only if that file exists; otherwise the result
                // stays null.
                if (File.Exists(webviewPath))
                {
                    result = webviewPath;
                }
            }

            return result;
        });
    }

    public static async Task<ApplicationDetails> GetWebViewApp()
    {
        var webViewPath = await GetWebViewExecutablePathAsync();
        if (!string.IsNullOrEmpty(webViewPath))
        {
            var shellObject = ShellObject.FromParsingName(webViewPath);
            if (shellObject != null)
            {
                // Builds a Win32 entry whose Id, Name and DisplayName are the fixed WebView2
                // constants and whose Location and Source point at the resolved executable.
                var webViewApp = new ApplicationDetails()
                {
                    Id = WebView2Name,
                    Name = WebView2DisplayName,
                    Type = AppType.Win32,
                    Location = webViewPath,
                    DisplayName = WebView2DisplayName,
                    Source = shellObject,
                    IsExists = true,
                };

                return webViewApp;
            }
        }

        return null;
    }

    public static async Task<ShellObject> GetWebViewShellObject()
    {
        var webViewPath = await GetWebViewExecutablePathAsync();
        if (!string.IsNullOrEmpty(webViewPath))
        {
            return ShellObject.FromParsingName(webViewPath);
        }

        return null;
    }
}
