/*
 * Extends the NetSparkle updater so that a downloaded update is installed through a generated
 * batch script, but only after the user accepts a restart dialog. The constructor hooks the base
 * download and update-check events: download start and finish leave breadcrumbs, finish records
 * the item and runs the installer, and each finished check tries to flip a DidRunOnce registry
 * flag. Telemetry goes out as breadcrumbs carrying the attempt count and as "Update Version"
 * events carrying installed driver versions read once at construction. The installer command line
 * receives the window position, the update id and a bitmask of drivers whose bundled version is
 * newer than the installed one.
 */
using MELVINIX.Core.Helpers;
using CyviNor;
using CyviNor.Helpers;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.DSAChecker;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Prism.DryIoc;
using Prism.Ioc;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Enums;
using DryIoc;
using Prism.Services.Dialogs;
using VpnSDK.Interfaces;
using System;
using System.Linq;

namespace MELVINIX.Core
{
    public class SparkleUpdaterEx : SparkleUpdater
    {
        /// <summary>
        /// Signature for UserRespondedToAppRestart; response is true only when the restart dialog
        /// closed with OK.
        /// </summary>
        public delegate void UserResponseHandler(object sender, bool response);

        #region Constants

        
        /// <summary>
        /// Size the main window is forced to just before the installer starts; used by
        /// ResizeToInstallerSize.
        /// </summary>
        const int InstallerWindowWidth = 800;
        const int InstallerWindowHeight = 500;

        // Registry
        const string DidRunOnceValueName = "DidRunOnce";
        /// <summary>
        /// Joined with the company and product names into Software\{company}\{product}\AutoUpdate
        /// under the current user hive in SetRunOnce.
        /// </summary>
        const string RegistryRootSoftware = "Software";
        const string RegistryAutoUpdateSuffix = "AutoUpdate";

        #endregion

        #region Fields

        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// Installed driver versions are read once here; they feed both the telemetry event and the
        /// newer-than test in GetDriversToBeUpdated, so a driver installed later in the process
        /// lifetime is not seen.
        /// </summary>
        private readonly Version _currentOpenvpnVersion;
        private readonly Version _currentCalloutVersion;
        private Guid _updateAttemptId;
        /// <summary>
        /// Set by the DownloadFinished handler before the installer runs, so a cancellation can
        /// report the downloaded item's from and to versions.
        /// </summary>
        private AppCastItem _itemDownloaded;

        #endregion

        #region Properties

        /// <summary>
        /// Filled by callers with the driver versions bundled in the pending update; a driver with
        /// no entry is never marked for update.
        /// </summary>
        public Dictionary<Driver, Version> DriverVersionsInUpdate { get; set; } = new Dictionary<Driver, Version>();
        
        #endregion

        #region Constructors

        /// <summary>
        /// Wires the base updater's events: download start and finish add breadcrumbs, finish also
        /// runs the installer, and every finished update check attempts the DidRunOnce flip.
        /// </summary>
        public SparkleUpdaterEx(string appcastUrl, ISignatureVerifier signatureVerifier, ITelemetryService telemetryService, ISDKInternal sdk) : base(appcastUrl, signatureVerifier)
        {
            _telemetryService = telemetryService;
            _currentOpenvpnVersion = sdk.GetDriverVersion(Driver.OpenVPN);
            _currentCalloutVersion = sdk.GetDriverVersion(Driver.Callout);

            DownloadStarted += (item, e) =>
            {
                TrackUpdateAction("Download started", includeAttempt: true);
            };

            // The item is stored before the installer runs because RunDownloadedInstaller reads
            // _itemDownloaded when the user cancels.
            DownloadFinished += async (item, filePath) =>
            {
                TrackUpdateAction("Download completed", includeAttempt: true);

                _itemDownloaded = item;
                await RunDownloadedInstaller(filePath);
            };

            UpdateCheckFinished += (_, _) =>
            {
                SetRunOnce();
            };
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised after the restart dialog closes, with the user's answer; it is not raised when no
        /// dialog service can be resolved.
        /// </summary>
        public event UserResponseHandler UserRespondedToAppRestart; 

        #endregion

        #region Methods

        /// <summary>
        /// Identifies one series of update attempts; assigning a different id resets Attempt to 1,
        /// while reassigning the same id leaves the count unchanged.
        /// </summary>
        public Guid UpdateId
        {
            get => _updateAttemptId;
            internal set
            {
                if (_updateAttemptId != value)
                {
                    Attempt = 1;
                    _updateAttemptId = value;
                }
            }
        }

        /// <summary>
        /// Count shown in breadcrumbs: after a new UpdateId, two DownloadUpdate calls take it from
        /// 1 to 3, since each call increments before downloading.
        /// </summary>
        public int Attempt { get; private set; }

        /// <summary>
        /// Increments Attempt before the base download begins, so breadcrumbs raised during that
        /// download already carry the new count.
        /// </summary>
        public async Task DownloadUpdate(AppCastItem itemToDownload)
        {
            Attempt++;
            await InitAndBeginDownload(itemToDownload);
        }

        /// <summary>
        /// Track update action with update id
        /// </summary>
        /// <param name="data">Data</param>
        /// <param name="fromVersion">From version</param>
        /// <param name="toVersion">To version</param>
        /// <param name="updateId">Update id</param>
        /// <param name="includeTrace">If true, trace will be included</param>
        /// <param name="includeEvent">If true, event will be included</param>
        /// <param name="includeAttempt">If true, trace includes attempt</param>
        internal void TrackUpdateAction(string data, string fromVersion, string toVersion, string updateId, bool includeTrace = true, bool includeEvent = true, bool includeAttempt = true)
        {
            // The breadcrumb goes through the string and bool overload, which adds the "App update
            // - " prefix.
            if (includeTrace)
            {
                TrackUpdateAction(data, includeAttempt);
            }

            // data becomes update_status; the from and to versions can be null when reached
            // through the AppCastItem overload with a null item.
            if (includeEvent)
            {
                // Send event
                _telemetryService.RecordEvent("Update Version",
                    new Dictionary<string, string>()
                    {
                        { "update_from_version", fromVersion },
                        { "update_to_version", toVersion },
                        { "update_status", data },
                        { "update_attempt_id", updateId },
                        { "current_callout_driver_version", _currentCalloutVersion.ToString() },
                        { "current_openvpn_driver_version", _currentOpenvpnVersion.ToString() },
                    },
                    null);
            }
        }

        /// <summary>
        /// Track update action with update id, from/to versions follow downloadItem
        /// </summary>
        /// <param name="data">Data</param>
        /// <param name="downloadItem">Download item</param>
        /// <param name="includeTrace">If true, trace will be included</param>
        /// <param name="includeEvent">If true, event will be included</param>
        /// <param name="includeAttempt">If true, trace includes attempt</param>
        internal void TrackUpdateAction(string data, AppCastItem downloadItem, bool includeTrace = true, bool includeEvent = true, bool includeAttempt = true)
        {
            // A null item yields null from and to versions; UpdateId is sent in its default string
            // form.
            TrackUpdateAction(data, downloadItem?.AppVersionInstalled, downloadItem?.Version, $"{UpdateId}", includeTrace, includeEvent, includeAttempt);
        }

        /// <summary>
        /// Track update action
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="includeAttempt">If true, trace includes attempt</param>
        internal void TrackUpdateAction(string message, bool includeAttempt = true)
        {
            // For example, message "Download started" with Attempt 2 gives "App update - Download
            // started (Attempt=2)".
            var text = includeAttempt ? $"App update - {message} (Attempt={Attempt})" : $"App update - {message}";
            _telemetryService.AddBreadcrumbs(text);
        }

        /// <summary>
        /// Replaces the base installer launch: asks the user to confirm a restart, writes a
        /// temporary .cmd that runs the installer and can relaunch the app, then starts that script
        /// hidden.
        /// </summary>
        protected override async Task RunDownloadedInstaller(string downloadFilePath)
        {
            // A declined or unavailable dialog records "Cancelled" for the downloaded item and
            // returns before the window is resized or any script is written.
            if (!CanProceed())
            {
                TrackUpdateAction("Cancelled", _itemDownloaded);
                return;
            }

            LogWriter.PrintMessage("Running downloaded installer");
            string executableName = RestartExecutableName;
            string workingDir = RestartExecutablePath;
            var extension = ".cmd";
            // A fresh GUID file name in the temp folder keeps each run's script separate.
            string batchFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            string installerCmd;

            // Any exception in this block, including one from the window resize, shows the
            // unknown-installer-format message and stops, so no script is written.
            try
            {
                // Resized first so GetInstallerAguments reads the centred installer-size position
                // rather than the old one.
                ResizeToInstallerSize();

                installerCmd = GetInstallerCommand(downloadFilePath);
                var args = GetInstallerAguments();
                if (!string.IsNullOrEmpty(args))
                    installerCmd += " " + args;
            }
            catch
            {
                UIFactory?.ShowUnknownInstallerFormatMessage(this, downloadFilePath);
                return;
            }

            LogWriter.PrintMessage("Generating batch in {0}", Path.GetFullPath(batchFilePath));
            string relaunchAfterUpdate = string.Empty;
            // Only when relaunch is enabled are lines added that change to the app's folder and
            // run the quoted executable, after the optional prefix.
            if (RelaunchAfterUpdate)
            {
                string relaunchLine = (RelaunchAfterUpdateCommandPrefix ?? string.Empty) + "\"" + executableName + "\"";
                relaunchAfterUpdate =
                    $"\r\n                    cd \"{workingDir}\"\r\n                    {relaunchLine.Trim()}";
            }

            // The using blocks close the file before the process starts, so cmd reads the complete
            // script.
            await using (FileStream fs = new FileStream(batchFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, true))
            await using (StreamWriter write = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                // The script turns echo off, switches to the UTF-8 code page, runs the installer
                // command and then the optional relaunch lines.
                var content =
                    $@"{Environment.NewLine}                    @echo off
                    chcp 65001 > nul
                    setlocal ENABLEDELAYEDEXPANSION
                    :install
                    {installerCmd}
                    :afterinstall
                    {relaunchAfterUpdate.Trim()}
                    endlocal";

                await write.WriteAsync(content);
                write.Close();
            }

            LogWriter.PrintMessage("Going to execute script at path: {0}", batchFilePath);
            // Hidden with no console window; UseShellExecute must be false for CreateNoWindow to
            // take effect.
            _installerProcess = new Process()
            {
                StartInfo =
                {
                    FileName = batchFilePath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            LogWriter.PrintMessage("Starting the installer process at {0}", batchFilePath);
            _installerProcess.Start();

            // Breadcrumb only, without the attempt count; no telemetry event is recorded when the
            // installer starts.
            TrackUpdateAction("Installing", false);
        }

        /// <summary>
        /// Detaches the main window's ShellView_SizeChanged handler so the forced resize does not
        /// trigger it, then restores, sizes to 800 by 500 and centres the window.
        /// </summary>
        private static void ResizeToInstallerSize()
        {
            var currentMainWindow = Application.Current?.MainWindow;
            if (currentMainWindow == null) return;

            var events = TypeDescriptor.GetEvents(currentMainWindow);
            var ev = events.Find("SizeChanged", ignoreCase: true);
            // CreateDelegate throws if the window has no method of that name, and the caller's
            // catch turns that into the unknown-format message.
            var del = Delegate.CreateDelegate(typeof(SizeChangedEventHandler), currentMainWindow, "ShellView_SizeChanged");
            ev?.RemoveEventHandler(currentMainWindow, del);

            // Restored first so the new width and height apply to the window on screen rather than
            // only to its restore bounds.
            if (currentMainWindow.WindowState == WindowState.Maximized)
            {
                currentMainWindow.WindowState = WindowState.Normal;
            }

            currentMainWindow.Width = InstallerWindowWidth;
            // MinHeight is set before Height so a larger existing minimum cannot clamp the 500
            // height.
            currentMainWindow.MinHeight = InstallerWindowHeight;
            currentMainWindow.Height = InstallerWindowHeight;

            WindowHelper.CenterWindowOnCurrentScreen(currentMainWindow);
        }

        /// <summary>
        /// Returns "left,top" truncated to integers, so Left 120.7 and Top 45.2 give "120,45";
        /// returns null when there is no main window or reading fails.
        /// </summary>
        private string GetMainWindowPosition()
        {
            string mainWindowPosition = null;
            var currentMainWindow = Application.Current?.MainWindow;
            if (currentMainWindow != null)
            {
                try
                {
                    mainWindowPosition = $"{(int)currentMainWindow.Left},{(int)currentMainWindow.Top}";
                }
                catch (Exception ex)
                {
                    LogWriter.PrintMessage("ERROR: GetMainWindowPosition - " + ex.Message);
                }
            }

            return mainWindowPosition;
        }

        /// <summary>
        /// Combines with bitwise OR the drivers whose update version is strictly newer than the
        /// installed one; OpenVPN 2.5 installed with 2.6 in the update and Callout unchanged gives
        /// OpenVPN alone, and an empty map gives None.
        /// </summary>
        private Driver GetDriversToBeUpdated()
        {
            Driver driversToBeUpdated = Driver.None;

            if (DriverVersionsInUpdate.TryGetValue(Driver.OpenVPN, out var openvpnUpdateVersion) &&
                openvpnUpdateVersion > _currentOpenvpnVersion)
            {
                driversToBeUpdated |= Driver.OpenVPN;
            }

            if (DriverVersionsInUpdate.TryGetValue(Driver.Callout, out var calloutUpdateVersion) &&
                calloutUpdateVersion > _currentCalloutVersion)
            {
                driversToBeUpdated |= Driver.Callout;
            }

            return driversToBeUpdated;
        }

        /// <summary>
        /// Resolves the Prism dialog service from the application container and shows
        /// RestartConfirmation; returns false without asking when the app is not AppBase or the
        /// service cannot be resolved.
        /// </summary>
        private bool CanProceed()
        {
            IDialogService dialogService = null;
            if (Application.Current is AppBase app)
            {
                var container = app.Container.GetContainer();
                if (container != null)
                {
                    dialogService = container.Resolve<IDialogService>();
                }
            }

            var userConfirmation = false;

            // Assigns and returns the flag in one step; because ShowDialog is modal, the callback
            // has run by the time userConfirmation is read below.
            bool SetConfirmationResult(IDialogResult dr)
            {
                return userConfirmation = dr.Result == ButtonResult.OK;
            }

            if (dialogService == null)
            {
                LogWriter.PrintMessage("Unable to resolve the dialog service");
                return userConfirmation;
            }

            dialogService.ShowDialog("RestartConfirmation", dr => SetConfirmationResult(dr));
            UserRespondedToAppRestart?.Invoke(this, userConfirmation);
            return userConfirmation;
        }

        /// <summary>
        /// Produces any custom arguments followed by /POSITION, /UPDATEID and /UPDATEDRIVER, where
        /// the driver mask is sent as its integer value and a null position leaves /POSITION=
        /// empty.
        /// </summary>
        private string GetInstallerAguments()
        {
            var installerArgs = new StringBuilder();

            if (!string.IsNullOrEmpty(CustomInstallerArguments))
            {
                installerArgs.Append(CustomInstallerArguments);
            }

            var position = GetMainWindowPosition();
            int driversToBeUpdated = (int)GetDriversToBeUpdated();

            installerArgs.Append($" /POSITION={position}");
            installerArgs.Append($" /UPDATEID={UpdateId}");
            installerArgs.Append($" /UPDATEDRIVER={driversToBeUpdated}");

            return installerArgs.ToString();
        }

        /// <summary>
        /// Sets DidRunOnce from "False" to "True" only if it currently reads exactly "False"; a
        /// missing key or any other value leaves it alone, and exceptions are logged rather than
        /// thrown so the UpdateCheckFinished handler cannot fail.
        /// </summary>
        private void SetRunOnce()
        {
            try
            {
                string registryPath = $@"{RegistryRootSoftware}\{ApplicationHelper.GetCompanyName()}\{ApplicationHelper.GetProductName()}\{RegistryAutoUpdateSuffix}";
                var result = RegistryHelper.SetCurrentUserKeyValue(registryPath, DidRunOnceValueName, "False", "True");
                if (result)
                {
                    LogWriter.PrintMessage($"{DidRunOnceValueName} registry value updated to True.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.PrintMessage("ERROR: When updating DidRunOnce in registry - " + ex.Message);
            }
        }

        #endregion
    }
}
