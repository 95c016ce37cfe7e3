/*
 * Describes an application chosen for split tunneling, built from a Windows shell item or from a
 * file path. Load reads the shell item's properties to tell a packaged app from a plain
 * executable. For packaged apps it reads the package manifest to find the executable or to
 * classify the app as a web app, and only then decides whether the entry may be enabled and
 * selected. Path turns Location into a folder wildcard for eligible entries, and IsExists checks
 * the disk again on every read.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using CyviNor.Enums;
using CyviNor.Model;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Xml.Linq;

namespace CyviNor.Model
{
    public class ApplicationDetails : DetailsBase
    {
        #region Constants
        /// <summary>
        /// Matched case-insensitively against the attribute names and values of the manifest's
        /// Application element in UpdatePackageProps.
        /// </summary>
        const string AttributeHostId = "HostId";
        const string AttributePWA = "PWA";
        #endregion

        #region Static constructor
        /// <summary>
        /// Manifest elements live in this namespace, so the element name must carry it; an
        /// unqualified Application name would match no descendant.
        /// </summary>
        static ApplicationDetails()
        {
            _rootNamespace = XNamespace.Get("http://schemas.microsoft.com/appx/manifest/foundation/windows10");
            _applicationElementName = _rootNamespace.GetName("Application");
        }
        #endregion

        #region Static private fields
        private static readonly XNamespace _rootNamespace;
        private static readonly XName _applicationElementName;
        private static Size _logoSize = new Size(32, 32);
        #endregion

        #region Properties
        /// <summary>
        /// Full path of the executable, or of the package folder when no executable is found;
        /// unlike Source and the other ignored members, it is written to JSON.
        /// </summary>
        public string Location { get; set; }

        [JsonIgnore]
        public ShellObject Source { get; set; }

        [JsonIgnore]
        public string Path
        {
            // For a Win32 or Store app that is not in a system folder, was not picked manually and
            // is not directly under a drive root, this yields every file with the same extension
            // in the same folder; a Location ending in \Tools\app.exe gives \Tools\*.exe. Any
            // other entry returns Location unchanged, and the null check runs before
            // IsRootDirectory.
            get
            {
                var supportedType = Type == AppType.StoreApp || Type == AppType.Win32;
                if (!IsSystemFile(Location) && !IsManuallyPicked && supportedType && !string.IsNullOrWhiteSpace(Location) && !IsRootDirectory(Location))
                    return $"{System.IO.Path.GetDirectoryName(Location)}{System.IO.Path.DirectorySeparatorChar}*{System.IO.Path.GetExtension(Location)}";

                return Location;
            }
        }

        [JsonIgnore]
        public bool IsManuallyPicked { get; set; }

        [JsonIgnore]
        public bool IsExists
        {
            get
            {
                // The disk is read on every access, and the answer is stored through Set, the same
                // store the setter uses.
                var isFileExists = File.Exists(Location);
                Set(isFileExists);
                return isFileExists;
            }
            set => Set(value);
        }

        public AppType Type { get; set; }

        [JsonIgnore]
        public override string DisplayText
        {
            get
            {
                // Win32 apps show the plain display name; WindowsProgressiveWebApp and any other
                // unnamed type fall to the last branch and are labelled as unsupported web apps.
                return Type == AppType.Win32 ? base.DisplayText :
                    Type == AppType.WindowsWebApp ? string.Format(Strings.AppDisplayFormat, DisplayName, Strings.WebApp) :
                    Type == AppType.StoreApp ? string.Format(Strings.AppDisplayFormat, DisplayName, Strings.MicrosoftStoreApp) :
                    string.Format(Strings.AppDisplayFormat, DisplayName, Strings.UnsupportedWebApp);
            }
        }
        #endregion

        #region Public methods
        public static ApplicationDetails Load(ShellObject shellObject, bool isManuallyPicked = false)
        {
            // A null shell item yields an empty instance, which is enabled and selectable by the
            // base constructor's defaults.
            if (shellObject == null)
                return new();

            // Only packaged apps expose an install path, so its presence is what marks a Store
            // app.
            var packagePath = shellObject.Properties.GetProperty<string>("System.AppUserModel.PackageInstallPath")?.Value;
            var appType = packagePath == null ? AppType.Win32 : AppType.StoreApp;

            if (appType == AppType.Win32)
            {
                // File items give their own parsing path; shortcuts and other non-file items give
                // the target of the link.
                packagePath = shellObject.IsFileSystemObject ? shellObject.Properties.System.ParsingPath?.Value : shellObject.Properties.System.Link.TargetParsingPath?.Value;
            }

            string id, displayName;
            // A manually picked file is keyed by its path and labelled with its file description
            // when there is one; otherwise the shell parsing name and display name are used.
            if (isManuallyPicked)
            {
                id = packagePath;
                displayName = shellObject.Properties.System.FileDescription?.Value ?? shellObject.GetDisplayName(DisplayNameType.Default);
            }
            else
            {
                id = shellObject.ParsingName;
                displayName = shellObject.GetDisplayName(DisplayNameType.Default);
            }
            var app = new ApplicationDetails
            {
                Id = id,
                Name = shellObject.Name,
                Type = appType,
                Location = packagePath,
                DisplayName = displayName,
                Source = shellObject,
                IsExists = true,
                IsManuallyPicked = isManuallyPicked
            };

            // Must run before the support check below, since reading the manifest can change both
            // Type and Location.
            if (appType == AppType.StoreApp)
            {
                app.UpdatePackageProps(packagePath);
            }

            var fileName = System.IO.Path.GetFileName(app.Location);
            // Enabled and selectable only when both the file name and the final type are
            // supported; a web app left with its package folder path is tested by that folder's
            // last segment.
            app.IsEnabled = app.IsSelectable = SplitTunnelingApplication.IsSupportedApplication(fileName) && SplitTunnelingApplication.IsSupportedType(app.Type);

            return app;
        }

        /// <summary>
        /// Detaches the entry from its shell item and empties Location, so the next IsExists read
        /// finds no file and reports false; returns the same instance for chaining.
        /// </summary>
        public ApplicationDetails Invalidate()
        {
            Source = null;
            Location = string.Empty;
            RaisePropertyChanged(nameof(Source));
            RaisePropertyChanged(nameof(IsExists));
            return this;
        }

        /// <summary>
        /// Lets bound views re-read DisplayText, which depends on Type and on localized format
        /// strings.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged(nameof(DisplayText));
        }
        #endregion

        #region Internal methods
        static internal ApplicationDetails Load(string filePath)
        {
            ApplicationDetails app = null;
            // Returns null unless the path names a supported application that exists on disk and
            // that the shell resolves; an entry loaded here is always marked as manually picked.
            if (SplitTunnelingApplication.IsSupportedApplication(filePath) && File.Exists(filePath))
            {
                var shellObject = ShellObject.FromParsingName(filePath);
                if (shellObject != null)
                {
                    app = Load(shellObject, isManuallyPicked: true);
                }
            }
            return app;
        }
        #endregion

        #region Private static methods
        /// <summary>
        /// Check if this application is a system application
        /// </summary>
        /// <returns>Returns true if the application is system application otherwise false</returns>
        private static bool IsSystemFile(string filePath)
        {
            bool result = false;
            if (File.Exists(filePath))
            {
                // Only the folder that directly holds the file is compared, so a file in a
                // subfolder of the system or Windows directory does not count; a missing file
                // never counts.
                var directoryName = System.IO.Path.GetDirectoryName(filePath);
                var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                result = directoryName.Equals(Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase) ||
                            directoryName.Equals(windowsDirectory, StringComparison.OrdinalIgnoreCase);
            }
            return result;

        }

        /// <summary>
        /// This method is to check if the path is at root. like "c:\" 
        /// because sometimes .NET tells the root path as C://Users//admin//.. which cannot be used for wildcard patterns
        /// </summary>
        /// <returns>True if the path is root i.e., parent and root path is same</returns>
        private static bool IsRootDirectory(string path)
        {
            var info = new DirectoryInfo(path);
            // True when the path sits directly under its drive root, because its parent then has
            // the root's name (C:\app.exe has parent C:\); for a drive root itself the parent is
            // null and the result is false.
            return info?.Root != null && info.Parent?.Name == info.Root?.Name;
        }
        #endregion

        #region Private methods
        private void UpdatePackageProps(string packagePath)
        {
            // Without the manifest, the entry keeps its Store type and its package folder as
            // Location.
            var manifestPath = System.IO.Path.Combine(packagePath, "AppxManifest.xml");
            if (!File.Exists(manifestPath))
                return;

            var manifestNode = XElement.Load(manifestPath);
            // When a package declares several Application elements, only the first is used.
            var applicationNode = manifestNode?.Descendants(_applicationElementName)?.FirstOrDefault();
            if (applicationNode == null)
                return;

            var executablePath = applicationNode.Attribute("Executable")?.Value;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                // With no Executable attribute, a HostId of PWA gives WindowsWebApp pointed at the
                // shared host executable; any other host gives WindowsProgressiveWebApp, and
                // Location stays the package folder.
                var isWebApp = applicationNode.Attributes().Any(attribute => attribute.Name.LocalName.Equals(AttributeHostId, StringComparison.InvariantCultureIgnoreCase) && attribute.Value.Equals(AttributePWA, StringComparison.InvariantCultureIgnoreCase));
                Type = (isWebApp ? AppType.WindowsWebApp : AppType.WindowsProgressiveWebApp);
                if (Type == AppType.WindowsWebApp)
                    Location = SplitTunnelingApplication.WindowsWebAppExePath;
            }
            else
            {
                // Executable is relative to the package folder, so it is joined onto that folder.
                Location = System.IO.Path.Combine(packagePath, executablePath);
            }
        }
        #endregion
    }
}
