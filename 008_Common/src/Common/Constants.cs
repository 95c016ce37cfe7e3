/*
 * Holds the names and paths shared across the program, mostly formed by joining a base folder and
 * a name with backslashes in Windows form. Per-user files such as settings and logs sit under the
 * local application data folder. Service logs sit under the machine-wide common application data
 * folder.
 */
using System;
using System.IO;

namespace Common
{
    public static class Constants
    {
        public const string ProductName = "WelsanixWARP";
        public const string CompanyName = "Welsanix";
        public const string PackageName = "Welsanix WARP";
        public const string CompanyProduct = PackageName;
        public const string MainWindowTitle = PackageName;
        public const string WindowsServiceName = "WelsanixWARP";
        public const string WindowsServiceDisplayName = PackageName;
        public const string WindowsServiceBinaryName = "warp-svc.exe";
        public const string WarpDiagOutputName = "warp-debugging-info.zip";
        public const string WarpCaptivePortalDiagOutputName = "warp-captive-portal-diag";
        public const string ApplicationBinaryName = "Welsanix WARP.exe";

        public static readonly string CommonDirectoryName = $"{CompanyName}";
        /// <summary>
        /// The folder is resolved once, at type initialization, for the account the process runs
        /// under.
        /// </summary>
        public static readonly string CommonDirectory =
            $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\{CommonDirectoryName}";

        public static readonly string LoggingFilename = "WARP-GUI.log";
        public static readonly string AppLogPath = $"{CommonDirectory}\\{LoggingFilename}";
        /// <summary>
        /// The doubled braces yield a literal {#} placeholder between the log name and its
        /// extension.
        /// </summary>
        public static readonly string ArchiveFilename = $"{CommonDirectory}\\WARP-GUI.{{#}}.log";
        public static readonly string WarpDiagZipArchive = $"{CommonDirectory}\\{WarpDiagOutputName}";

        public static readonly string InstallerLogFilename = "installer.log";
        public static readonly string InstallerLogPath = $"{CommonDirectory}\\{InstallerLogFilename}";
        public static readonly string RegistryCompanyKey = $"SOFTWARE\\{CompanyName}\\{ProductName}";
        /// <summary>
        /// Both root keys prefix the same company subkey, one with the current-user hive name and
        /// one with the local-machine hive name.
        /// </summary>
        public static readonly string HKCURootKey = $"HKEY_CURRENT_USER\\{RegistryCompanyKey}";
        public static readonly string HKLMRootKey = $"HKEY_LOCAL_MACHINE\\{RegistryCompanyKey}";
        public static readonly string UseWebView2Key = "UseWebView2";

        public static readonly string WarpLogDirectory =
            $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\{CompanyName}";

        public static readonly string WarpServiceLogFilename = "cfwarp_service_log.txt";
        public static readonly string WarpServiceLogPath = $"{WarpLogDirectory}\\{WarpServiceLogFilename}";

        public static class Settings
        {
            public static readonly string SettingsFilename = "App-Settings.json";
            /// <summary>
            /// AppSettings creates CommonDirectory when this file is missing and deletes it
            /// wholesale in DeleteUserSettingsFolder.
            /// </summary>
            public static readonly string SettingsPath = $"{CommonDirectory}\\{SettingsFilename}";
        }

        public static class Paths
        {
            public static readonly string UserAppDataDirectory = CommonDirectory;
            public static readonly string UpdatesDirectory = Path.Combine(UserAppDataDirectory, "updates");

            /// <summary>
            /// A 32-bit process on 64-bit Windows gets the x86 Program Files folder here.
            /// </summary>
            public static readonly string InstallationDirectory =
                $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\\{CompanyName}\\{PackageName}";
        }
    }
}
