/*
 * Drives the app's own update through the shared update state machine after the default handler
 * has had its turn. The (previous, current) state pair picks each handled step: it decorates
 * release notes after a check, rejects unsupported OS versions, starts the download for an
 * outdated product, and finally runs the installer. The product version kept when the download
 * starts is later passed to the installer. The installer also receives the window position and a
 * flag set of drivers whose feed versions are newer than those installed. The installer runs
 * through a generated UTF-8 batch file in the temp folder, started on the thread pool.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Model;
using MELVINIX.Core.Services;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Handlers;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.Settings;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using UILib.Utils;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Driver = VpnSDK.Enums.Driver;

namespace MELVINIX.Core.Modules.Updates.Handlers
{
    public class VpnAppUpdateHandler : DefaultAppUpdateHandler, IStateHandler
    {
        #region Fields

        /// <summary>
        /// Extension of the generated script, so Windows runs it as a batch file.
        /// </summary>
        private const string BatchFileExtension = ".cmd";

        // The installer's UPDATEDRIVER flags (OpenVPNTap = 1, OpenVPNDco = 2, Callout = 4) under the names the feed gives them
        private static readonly Dictionary<Driver, string> FeedDriverNames = new Dictionary<Driver, string>
        {
            { Driver.OpenVpn, "OpenVPNTap" },
            { Driver.OpenDCO, "OpenVPNDco" },
            { Driver.Callout, "Callout" },
        };
        private readonly IDialogService _dialogService;
        private readonly CyviNor.Services.IAppSettingsManager _settingsManager;
        private readonly ISDK _sdk;
        private readonly UpdateCheckNotificationService _updateCheckNotificationService;
        /// <summary>
        /// Set in HandleReadyToInstallState and read in GetInstallerArguments; while null, the
        /// installer gets no PRODUCTVERSION switch.
        /// </summary>
        private Version _productVersion;

        #endregion

        #region Constructor

        /// <summary>
        /// Every dependency is required and a null one throws ArgumentNullException; the sdk
        /// arrives as ISDKInternal but is kept and used as ISDK.
        /// </summary>
        public VpnAppUpdateHandler(IDialogService dialogService, ILoggerProvider loggerProvider, CyviNor.Services.IAppSettingsManager settingsManager, ISDKInternal sdk, UpdateCheckNotificationService updateCheckNotificationService) : base(loggerProvider)
        {
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _sdk = sdk ?? throw new ArgumentNullException(nameof(sdk));
            _updateCheckNotificationService = updateCheckNotificationService ?? throw new ArgumentNullException(nameof(updateCheckNotificationService));
        }

        #endregion

        #region Properties

        // the settings in force when they are read
        private CyviNor.Settings.AppSettings _settings => _settingsManager.Settings;

        /// <summary>
        /// Matched case-insensitively against the names in update feeds and contexts to find this
        /// app's entry.
        /// </summary>
        public override string AppName => MELVINIX.Assets.Strings.ApplicationName;

        public override HandlerPriority HandlerPriority => HandlerPriority.High;

        #endregion

        #region Public Methods

        /// <summary>
        /// The base handler goes first and its result wins when it reports the state handled;
        /// otherwise the transition pair selects one step, and an unlisted pair returns an
        /// unhandled NotStarted result. Any exception is logged and turned into
        /// StateActionResult.Reset.
        /// </summary>
        public override async Task<StateActionResult> HandleState(AppUpdateState previousState, AppUpdateState currentState, object args)
        {
            try
            {
                var defaultStatus = await base.HandleState(previousState, currentState, args);
                if (defaultStatus?.IsHandled ?? false)
                {
                    return defaultStatus;
                }

                return (previousState, currentState) switch
                {
                    (AppUpdateState.CheckFinished, AppUpdateState.UpdateAvailable) => await HandleCheckFinishedState(args),
                    (AppUpdateState.UpdateConfirmed, AppUpdateState.ValidateUpdate) => await HandleValidateUpdateState(args),
                    (AppUpdateState.ValidationSucceeded, AppUpdateState.ReadyToInstall) => await HandleReadyToInstallState(args),
                    (AppUpdateState.DownloadFinished, AppUpdateState.InstallerRunConfirmed) => await HandleInstallerRunConfirmedState(args),
                    _ => new StateActionResult(false, AppUpdateState.NotStarted, null),
                };
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in Vpn state handler");
            }

            return StateActionResult.Reset;
        }

        #endregion

        #region Private Methods

        private async Task<StateActionResult> HandleCheckFinishedState(object args)
        {
            AppUpdateContext info;
            // Expects an AppUpdateContext array; with anything else, or no entry named like this
            // app, it returns unhandled without changing anything.
            if (args is not AppUpdateContext[] context || (info = context.FirstOrDefault(item => item.Source.Name.Equals(AppName, StringComparison.OrdinalIgnoreCase))) is null)
            {
                return new StateActionResult(false, AppUpdateState.NotStarted, null);
            }
            // In the dark theme the notes get the Gray600 background with the white font color; in
            // the light theme they get the default gray background with the black font color.
            var DialogBackgroundColorLightmode = ResourceHelper.GetColor("GrayColorDefault").ToString();
            var DialogBackgroundColorDarkmode = ResourceHelper.GetColor("MELVINIXGray600Color").ToString();
            var FontColorDarkmode = ResourceHelper.GetColor("MELVINIXBlackColor").ToString();
            var FontColorLightmode = ResourceHelper.GetColor("MELVINIXWhiteColor").ToString();

            // Built from all available updates, not only the latest, and stored on the shared
            // context's latest update.
            info.LatestUpdate.ReleaseNotes = FlowDocumentReleaseNotes.Create(info.AvailableUpdates,
                _settings.Theme == ThemeColor.Dark ? DialogBackgroundColorDarkmode : DialogBackgroundColorLightmode,
                _settings.Theme == ThemeColor.Dark ? FontColorLightmode : FontColorDarkmode,
                MELVINIX.Assets.Strings.FontName,
                MELVINIX.Assets.Strings.ReleaseNotesFailed);
            info.LatestUpdate.DisplayName = MELVINIX.Assets.Strings.AppNameAlias;
            // Returns unhandled: its changes live in the context object, not in the result.
            return await Task.FromResult(new StateActionResult(false, AppUpdateState.NotStarted, null));
        }

        private async Task<StateActionResult> HandleValidateUpdateState(object args)
        {
            var result = new StateActionResult(false, AppUpdateState.NotStarted, null);

            // Expects an IUpdateInfo array; other data is logged and left unhandled.
            if (args is not IUpdateInfo[] updates)
            {
                _logger.LogWarning("HandleUpdateConfirmedState: Invalid data {data}", args);
                return result;
            }

            var updateInfo = updates?.FirstOrDefault(item => item.AppName.Equals(AppName, StringComparison.OrdinalIgnoreCase));
            if (updateInfo is null)
            {
                return result;
            }

            // Supported when the running OS version lies inside any listed Min..Max range, both
            // ends inclusive; e.g. with one range 10.0.17763 to 10.0.26100, version 10.0.19045
            // passes. No SupportedOS or no Versions list yields null, which the next check treats
            // as unsupported.
            var isSupported = updateInfo.SupportedOS?.Versions?.Any(a => System.Environment.OSVersion.Version >= a.Min && System.Environment.OSVersion.Version <= a.Max);
            if (!isSupported ?? true)
            {
                // Handled failure: the original args travel on together with the
                // UnsupportedOperatingSystem error.
                return new StateActionResult(true, AppUpdateState.ValidationFailed, new object[] { args, ValidationError.UnsupportedOperatingSystem });
            }
            return await Task.FromResult(result);
        }

        private async Task<StateActionResult> HandleReadyToInstallState(object args)
        {
            var result = new StateActionResult(false, AppUpdateState.NotStarted, null);

            if (args is not IUpdateInfo[] updates)
            {
                _logger.LogWarning("HandleUpdateConfirmedState: Invalid data {data}", args);
                return result;
            }
            var updateInfo = updates?.FirstOrDefault(item => item.AppName.Equals(AppName, StringComparison.OrdinalIgnoreCase));

            // Starts the download only when the product suite reports this app's product as
            // Outdated; a missing update, suite or product, or any other status, leaves the state
            // unhandled.
            if (updateInfo is not null && updateInfo.ProductSuitInfo?.GetProduct(AppName) is IProduct vpnProduct && vpnProduct.Status == VersionCheckStatus.Outdated)
            {
                // Kept for the installer's PRODUCTVERSION switch, which is built in a later state.
                _productVersion = updateInfo.ProductSuitInfo.Version;
                _logger.LogInformation("User accepted MELVINIX update - initiating download for app {App} version {Version}. Orchestrator will wait for app restart.", AppName, updateInfo.Version);

                // Notify that user accepted update to download
                _updateCheckNotificationService.NotifyUpdateCheckCompleted(UpdateCheckOutcome.UserAccepted);

                // Handled: the matching update info is passed on as the download's data.
                return new StateActionResult(true, AppUpdateState.DownloadInitiated, updateInfo);
            }
            return await Task.FromResult(result);
        }

        private async Task<StateActionResult> HandleInstallerRunConfirmedState(object args)
        {
            // Needs a DownloadResult; otherwise it resets at once without running anything.
            var result = args as DownloadResult;
            if (result is null)
            {
                _logger.LogError("HandleInstallerRunConfirmedState: Data is not of type Download result or null.{Data}", args);
                return StateActionResult.Reset;
            }

            // The service stop and installer launch run on the thread pool; the method waits for
            // them but returns Reset whether or not the installer started.
            await Task.Run(async () =>
            {
                try
                {
                    // Stops the callout driver service before the installer runs; a failure is
                    // only logged and the installer is launched anyway.
                    var isStopped = MELVINIX.Common.Helpers.ServiceHelper.StopService(MELVINIX.Assets.Strings.CalloutDriverServiceName, 5);
                    _logger.LogInformation($"callout driver service stopped : {isStopped}");
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "failed to stop callout driver service");
                }

                var isStarted = await RunDownloadedFile(result);
                if (!isStarted)
                {
                    _logger.LogError("Failed to start the installer.");
                }
            });

            return StateActionResult.Reset;
        }

        /// <summary>
        /// Changes the main window, so it has to run on the UI thread. Returns "0,0" and leaves the
        /// window alone when there is no application, no main window, or the window does not expose
        /// size constraints.
        /// </summary>
        private string ResizeToInstallerSize()
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not IWindowSizeConstraints windowSizeConstraints)
            {
                return "0,0";
            }

            // A maximized window is restored first so the size set below applies to it.
            if (mainWindow.WindowState == WindowState.Maximized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }

            // The minimums are set to the installer size so the window may shrink to 800x500.
            windowSizeConstraints.MinWidth = 800;
            windowSizeConstraints.MinHeight = 500;
            mainWindow.Width += 1;
            mainWindow.Width = 800;
            mainWindow.Height = 500;

            // Centred on its current screen, then its top-left corner is reported truncated to
            // whole pixels, e.g. Left 560.7 and Top 290.2 give "560,290".
            WindowHelper.CenterWindowOnCurrentScreen(mainWindow);
            return $"{(int)mainWindow.Left},{(int)mainWindow.Top}";
        }

        /// <summary>
        /// Picks how to start the download by its extension, compared ignoring case: C:\T\setup.msi
        /// becomes msiexec /i "C:\T\setup.msi", a .msp is applied with msiexec /p, and an .exe is
        /// just quoted. Any other extension returns the path as is, unquoted; a null path throws,
        /// which RunDownloadedFile catches.
        /// </summary>
        private string GetInstallerCommand(string downloadFilePath)
        {
            var extension = Path.GetExtension(downloadFilePath);

            if (extension.Equals(".exe", StringComparison.CurrentCultureIgnoreCase))
            {
                return $"\"{downloadFilePath}\"";
            }

            if (extension.Equals(".msi", StringComparison.CurrentCultureIgnoreCase))
            {
                return $"msiexec /i \"{downloadFilePath}\"";
            }

            if (extension.Equals(".msp", StringComparison.CurrentCultureIgnoreCase))
            {
                return $"msiexec /p \"{downloadFilePath}\"";
            }

            return downloadFilePath;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the UI thread has resized the window, so appPosition
        /// holds the real position before it is used.
        /// </summary>
        private string GetInstallerArguments(IUpdateInfo update)
        {
            string appPosition = "0,0";
            //Using UI thread to get the main window position
            Application.Current.Dispatcher.Invoke(() =>
            {
                //resizing to the installer size.
                appPosition = ResizeToInstallerSize();
            });
            return GetInstallerArguments(update, appPosition);
        }

        /// <summary>
        /// The installer's switches for the update, with the window position the installer opens at.
        /// </summary>
        internal string GetInstallerArguments(IUpdateInfo update, string appPosition)
        {
            var builder = new StringBuilder();
            string driversToBeUpdated = GetDriversToBeUpdated(update);
            builder.Append(" /FromSparkleUpdater");
            // the folder ends in "\\" before its closing quote: under Windows' argument rules "\"" is an escaped quote
            builder.Append($" /INSTALLDIR=\"{ApplicationHelper.GetFolderPath(AppFolder.ProductRoot).TrimEnd('\\')}\\\\\"");
            builder.Append($" /POSITION={appPosition}");
            builder.Append($" /UPDATEID={update.Id}");
            // Decimal flag value produced by GetDriversToBeUpdated.
            builder.Append($" /UPDATEDRIVER={driversToBeUpdated}");
            // Add product version if available from verification
            if (_productVersion is not null)
            {
                builder.Append($" /PRODUCTVERSION={_productVersion}");
            }
            else
            {
                // Without the version from HandleReadyToInstallState the switch is left out and
                // only a warning is logged.
                _logger.LogWarning($"Product version not set when building installer arguments");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sets a driver's flag when the feed lists a version under its feed name that is newer
        /// than the version the sdk reports as installed; a driver absent from the feed, or a null
        /// update, adds nothing. With the flag values listed above, only a newer Callout yields
        /// "4", and newer OpenVPNDco and Callout yield "6".
        /// </summary>
        private string GetDriversToBeUpdated(IUpdateInfo updateInfo)
        {
            Driver updatesOverlay = Driver.None;

            Driver[] driversOverlay = new[] { Driver.OpenVpn, Driver.OpenDCO, Driver.Callout };
            try
            {
                foreach (var driverEnum in driversOverlay)
                {
                    var registryVersion = _sdk.GetDriverVersion(driverEnum);
                    if (updateInfo is not null && updateInfo.DriverInfo?.Versions?.TryGetValue(FeedDriverNames[driverEnum], out Version feedVersion) == true && feedVersion > registryVersion)
                    {
                        updatesOverlay |= driverEnum;
                    }
                }
            }
            catch (Exception e)
            {
                // If reading any version throws, every driver's flag is set, so the installer is
                // asked to update all three.
                _logger.LogError(e, "Error while retrieving driver details from update");

                foreach (var driverEnum in driversOverlay)
                {
                    updatesOverlay |= driverEnum;
                }
            }

            return $"{(int)updatesOverlay}";
        }

        /// <summary>
        /// Writes the full installer command into a uniquely named .cmd file in the temp folder and
        /// starts it. Returns false when the command cannot be built, the file cannot be written or
        /// the start throws, and true once the start call returns.
        /// </summary>
        private async Task<bool> RunDownloadedFile(DownloadResult result)
        {
            _logger.LogInformation("Running downloaded installer");

            var batchFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + BatchFileExtension);
            string installerCmd;

            try
            {
                installerCmd = GetInstallerCommand(result.DownloadedPath);
                string installerArgs = GetInstallerArguments(result.Update);
                if (!string.IsNullOrEmpty(installerArgs))
                {
                    installerCmd += " " + installerArgs;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while creating installer command");
                return false;
            }

            _logger.LogInformation("Generating batch at {Path}", Path.GetFullPath(batchFilePath));

            // chcp 65001 switches the console to the UTF-8 code page, matching the file written
            // below, so non-ASCII characters in paths reach the installer intact.
            var output = "@echo off\r\nchcp 65001 > nul\r\nsetlocal ENABLEDELAYEDEXPANSION\r\n" +
                ":install\r\n" + installerCmd + "\r\nendlocal";

            
            try
            {
                // UTF8Encoding(false) writes no byte order mark, which cmd would otherwise read as
                // part of the first line.
                await File.WriteAllTextAsync(batchFilePath, output, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write batch file at {Path}", batchFilePath);
                return false;
            }

            _logger.LogInformation("Going to execute script at path: {Path}", batchFilePath);

            try
            {
                await ProcessUtils.StartProcessAsync(batchFilePath, null, false, 300000, false, true);
                _logger.LogInformation("Starting the installer process at {Path}", batchFilePath);
                return true;
            }
            catch (Exception ex)
            {
                // On a failed start the script is deleted; a failed delete is only logged and the
                // result stays false.
                _logger.LogError(ex, "Failed to start installer process at {Path}", batchFilePath);

                // Clean up batch file on failure
                try
                {
                    if (File.Exists(batchFilePath))
                    {
                        File.Delete(batchFilePath);
                    }
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "Failed to delete batch file at {Path}", batchFilePath);
                }

                return false;
            }
        }

        #endregion
    }
}
