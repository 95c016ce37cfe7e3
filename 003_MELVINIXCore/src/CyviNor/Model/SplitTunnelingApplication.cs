using MELVINIX.Assets;
using CyviNor.Enums;
using CyviNor.Helpers;
using System;
using System.IO;
using System.Linq;

namespace CyviNor.Model
{
    /// <summary>
    /// Holds a split tunneling application.
    /// </summary>
    internal static class SplitTunnelingApplication
    {
        /// <summary>
        /// Gets or sets the apps key.
        /// </summary>
        /// <value>
        /// The apps key.
        /// </value>
        public const string AppsKey = "Apps";

        /// <summary>
        /// Gets a list of unsupported applications.
        /// </summary>
        internal static string[] Unsupported => 
            new string[] 
            { 
                ApplicationUIHelper.GetAppExeName()
            };
        /// <summary>
        /// Gets the supported types.
        /// </summary>
        internal static AppType[] SupportedTypes =>
            new AppType[]
            {
                AppType.StoreApp,
                AppType.Win32,
                AppType.WindowsWebApp
            };

        /// <summary>
        /// Gets the Windows web application executable file path.
        /// </summary>
        internal static string WindowsWebAppExePath => 
            Path.Combine(Environment.SystemDirectory, Strings.WWAHost);

        internal static (string Extension, string Description)[] SupportedExtensions =>
            new (string, string)[]
            {
                (".exe", "Executable")
            };

        /// <summary>
        /// Determines whether the file path specified is the WWAHost.exe path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns><c>true</c> if it is; otherwise, <c>false</c>.</returns>
        internal static bool IsWindowsWebAppExePath(string filePath)
        {
            return WindowsWebAppExePath.Equals(filePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the specified extension is a supported file format.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns>
        /// <c>true</c> if it is a supported file format; otherwise, <c>false</c>.
        /// </returns>
        internal static bool IsSupportedExtension(string extension)
        {
            return SupportedExtensions.Any(a =>
                a.Item1.Equals(extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Determines whether the specified application name is supported.
        /// </summary>
        /// <param name="applicationName">The application name.</param>
        /// <returns><c>true</c> if the application is supported.</returns>
        internal static bool IsSupportedApplication(string applicationName)
        {
            return string.IsNullOrWhiteSpace(applicationName) ||
                !Unsupported.Any(a => a.Equals(applicationName, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsSupportedType(AppType type)
        {
            return SupportedTypes.Any(a => a == type);
        }
    }
}
