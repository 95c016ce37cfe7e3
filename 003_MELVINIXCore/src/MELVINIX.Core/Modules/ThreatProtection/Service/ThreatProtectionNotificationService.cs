/*
 * Turns threat-protection service events into tray notifications, dialogs and navigation messages
 * that are published on the event aggregator. The constructor subscribes to the service's events.
 * File, ransomware, exploit and behaviour detections go through the notification manager, with a
 * click action that opens the device scan report. Scan activities pair each start timestamp with
 * the later completed or failed event. Definition-update failures keep first and last notification
 * stamps in saved settings, which limits error toasts to one a day and escalates to a dialog after
 * the threshold. A failed-scan toast waits in a lock-guarded slot until the agent reports its
 * status, the hold elapses, or a new scan discards it.
 */
using System.Windows.Forms;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Helpers;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tpservices;
using UILib.Utils;
using ScanType = MELVINIX.ThreatProtection.Enums.ScanType;

namespace MELVINIX.Core.Modules.ThreatProtection.Service
{
    public class ThreatProtectionNotificationService
    {
        /// <summary>
        /// This is compared with whole elapsed days using a strict greater-than. With 5, escalation
        /// starts only after at least six full days: 5 days 23 hours gives Days = 5, which stays on
        /// the daily-toast path.
        /// </summary>
        private const int EscalationThresholdDays = 5;

        private readonly IEventAggregator _aggregator;
        private readonly IDialogService _dialogService;
        private readonly AppSettingsManager _settingsManager;
        private readonly ILogger _logger;
        private readonly MELVINIX.ThreatProtection.ThreatProtectionService _threatProtectionService;
        private readonly ThreatNotificationManager _notificationManager;

        // Failed-scan notification held until the agent reports its status or the hold
        // elapses: (Action, CTS) are written together under _pendingFailedScanLock, or both left null.
        private Action _pendingFailedScanNotification;
        /// <summary>
        /// Cancels the delay task of the current hold. Each new hold replaces it, so only the
        /// latest hold's timer can fire.
        /// </summary>
        private CancellationTokenSource _pendingFailedScanCts;
        /// <summary>
        /// Guards the pending action and its cancellation source as one pair. The hold timer runs
        /// on a pool thread, while scan and agent events arrive on their own threads.
        /// </summary>
        private readonly object _pendingFailedScanLock = new object();
        /// <summary>
        /// How long a failed-scan toast waits for an agent status before it is shown anyway.
        /// </summary>
        private static readonly TimeSpan FailedScanNotificationHold = TimeSpan.FromSeconds(30);

        // Start time per scan, captured from the STARTED activity and consumed on COMPLETED,
        // since COMPLETED carries no start time of its own.
        private readonly ConcurrentDictionary<string, DateTime> _scanStartTimes = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Kept only in memory, unlike the settings stamps. The long-out-of-sync dialog therefore
        /// appears at most once per process, and can appear again after a restart while the failure
        /// persists.
        /// </summary>
        private bool _shownLongOutOfSyncUpdateMessage;

        /// <summary>
        /// The dialog service is the only dependency not checked for null. Events raised by the
        /// threat-protection service before this constructor runs are not seen.
        /// </summary>
        public ThreatProtectionNotificationService(
            IEventAggregator aggregator,
            ILoggerProvider loggerProvider,
            MELVINIX.ThreatProtection.ThreatProtectionService threatProtectionService,
            AppSettingsManager appSettingsManager,
            IDialogService dialogService,
            ThreatNotificationManager notificationManager)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Guard.Requires.NotNull(appSettingsManager, nameof(appSettingsManager));
            Guard.Requires.NotNull(notificationManager, nameof(notificationManager));

            _aggregator = aggregator;
            // Log entries are grouped under this class's name as the category.
            _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionNotificationService));
            _threatProtectionService = threatProtectionService;
            _settingsManager = appSettingsManager;
            _dialogService = dialogService;
            _notificationManager = notificationManager;

            // Every handler below runs on whatever thread the service raises its event on. Any UI
            // work is marshalled later through UIHelper.RunOnDisplayThread.
            _threatProtectionService.FileQuarantined += OnFileQuarantined;
            _threatProtectionService.FileMalwareDetected += OnFileMalwareDetected;
            _threatProtectionService.NetworkAttackDetected += OnNetworkAttackDetected;
            _threatProtectionService.DefinitionStatusReceived += OnDefinitionStatusReceived;
            _threatProtectionService.RansomwareDetected += OnRansomwareDetected;
            _threatProtectionService.ExploitDetected += OnExploitDetected;
            _threatProtectionService.AtcDetected += OnAtcDetected;
            _threatProtectionService.ScanActivityReceived += OnScanProgressReceived;
            _threatProtectionService.AgentStatusChanged += OnAgentStatusChanged;
        }

        /// <summary>
        /// Throws ArgumentException, via ShowNotification, when the title or message is blank. The
        /// onClick action may be null.
        /// </summary>
        public void ShowInfo(string title, string message, Action onClick = null)
        {
            ShowNotification(title, message, ToolTipIcon.Info, onClick);
        }

        public void ShowError(string title, string message, Action onClick = null)
        {
            ShowNotification(title, message, ToolTipIcon.Error, onClick);
        }

        /// <summary>
        /// The click restores the window and navigates to the threat-protection settings tab. The
        /// ScanOverBattery value is passed as the third item of the tuple, which picks the settings
        /// section.
        /// </summary>
        public void ShowScanCancelledOnBattery()
        {
            ShowInfo(Strings.ScanInterruptedToastTitle, Strings.ScanInterruptedToastMessage,
                () =>
                {
                    WindowHelper.ShowWindow(WindowState.Normal);
                    // This (ScreenType, ScreenTab, object) tuple event is the navigation message
                    // used throughout the class. The third item selects a sub-section or is null.
                    _aggregator?.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionSettings, ThreatProtectionSettingsType.ScanOverBattery));
                });
        }

        public void ShowScanStoppedOnLowBattery()
        {
            ShowInfo(Strings.EnergySaverScanStoppedTitle, Strings.EnergySaverScanStoppedMessage,
                () =>
                {
                    WindowHelper.ShowWindow(WindowState.Normal);
                    NavigateToActivityTab();
                });
        }

        public void ShowLowBatteryPlugInReminder()
        {
            ShowInfo(Strings.LowBatteryScanTitle, Strings.LowBatteryScanMessage,
                () =>
                {
                    WindowHelper.ShowWindow(WindowState.Normal);
                    NavigateToActivityTab();
                });
        }

        public void ShowInstallationCompleted()
        {
            // The method group is passed directly. NotificationClickAction still restores a
            // minimized window before navigating.
            ShowInfo(Strings.AppNameAlias, Strings.ThreatProtectionSuccessfullyInstalled, NavigateToActivityTab);
        }

        /// <summary>
        /// Checks run in order: Success returns, a service stop is suppressed when all real-time
        /// protection was off, and then the code is mapped. Example: an unmapped exit code with
        /// action Install shows ThreatProtectionNotInstalled, while the same code with any other
        /// action maps to null and shows nothing.
        /// </summary>
        public void ShowNotificationForExitCode(InstallerExitCode exitCode, RequestAction? action = null)
        {
            if (exitCode == InstallerExitCode.Success)
            {
                _logger?.LogDebug("Exit code is Success, no error notification needed");
                return;
            }

            // When real-time protection was entirely off, the agent service stopping is expected.
            if (exitCode == InstallerExitCode.ServiceStopped
                && _settingsManager.Settings.ThreatProtection.WasAllRealTimeProtectionOff)
            {
                _logger?.LogInformation("Suppressing the service-stopped notification: all real-time protection was off.");
                return;
            }

            var message = GetErrorMessage(exitCode, action);
            if (message == null)
            {
                _logger?.LogDebug("No notification required for exit code: {ExitCode}, action: {Action}",
                    exitCode, action);
                return;
            }

            // Catches exceptions raised synchronously by ShowError, such as the blank-text
            // ArgumentException, so a notification problem does not reach the caller.
            try
            {
                _logger?.LogInformation("Showing notification for exit code: {ExitCode}, message: {Message}",
                    exitCode, message);
                ShowError(Strings.AppNameAlias, message, () => NavigateToActivityTab());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to show notification for exit code: {ExitCode}", exitCode);
            }
        }

        public void ShowNotificationForExitCode(AgentServiceErrorCodes agentCode)
        {
            // The agent-code mapping falls back to a default message. Every code other than
            // AgentNone therefore produces an error toast.
            if (agentCode == AgentServiceErrorCodes.AgentNone)
            {
                _logger?.LogDebug("AgentErrorCodes is none, no error notification needed");
                return;
            }

            var message = GetErrorMessage(agentCode);
            if (message == null)
            {
                _logger?.LogDebug("No notification required for agent error code: {AgentCode}", agentCode);
                return;
            }

            try
            {
                _logger?.LogInformation("Showing notification for exit code: {AgentCode}, message: {Message}",
                    agentCode, message);

                ShowError(Strings.AppNameAlias, message, () => NavigateToActivityTab());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to show notification for agent error code: {AgentCode}", agentCode);
            }
        }

        // Handles errors while updating definition; persists timestamps in settings to ensure
        // at most one visible error notification per day until the update succeeds, and shows
        // a dialog once when the failure lasts longer than the escalation threshold.
        private void OnDefinitionStatusReceived(DefinitionStatus definitionStatus)
        {
            // Idle and running are not final outcomes, so they carry no success or failure to act
            // on. An inactive update feature returns without clearing any tracked failure.
            if (definitionStatus.Status == ThreatDefUpdateStatus.UpdateIdle || definitionStatus.Status == ThreatDefUpdateStatus.UpdateRunning)
                return;

            if (!definitionStatus.IsDefUpdateFeatureActive)
                return;

            // Only an explicit non-outdated status clears the tracked failure. Every other value
            // continues as a failure.
            if (definitionStatus.IsOutdated == false)
            {
                ClearTrackedDefinitionUpdateFailure();
                return;
            }

            // The first-failure stamp is written once and saved. It survives restarts until a
            // success or a Running agent clears it, so the escalation clock is not reset by
            // restarting the app.
            if (_settingsManager.Settings.ThreatProtection.FirstDefinitionUpdateFailureNotifiedOn == null)
            {
                _settingsManager.Settings.ThreatProtection.FirstDefinitionUpdateFailureNotifiedOn = DateTime.Now;
                _settingsManager.Save(false);
            }

            // The result is a nullable int, and a null compares false. Example: a first failure 6
            // days 2 hours ago gives Days = 6 > 5 and escalates, while 4 days gives the daily
            // toast path.
            var daysSince = (DateTime.Now - _settingsManager.Settings.ThreatProtection.FirstDefinitionUpdateFailureNotifiedOn)?.Days;
            if (daysSince > ThreatProtectionNotificationService.EscalationThresholdDays)
            {
                // After escalation the method always returns before the daily toast, so toasts
                // stop once the threshold is passed. The dialog itself is gated by the in-memory
                // flag.
                if (!_shownLongOutOfSyncUpdateMessage)
                {
                    var dialogActions = new List<MELVINIX.Services.Dialogs.Dtos.DialogAction>
                    {
                        DialogActionHelper.CreateButton(Strings.Cancel,
                            ButtonResult.Cancel,
                            ResourceHelper.CancelButton,
                            isCancel: true),
                        DialogActionHelper.CreateButton(Strings.ContactSupport,
                            ButtonResult.OK,
                            ResourceHelper.GetStyle("SecondaryButton"),
                            isDefault: true)
                    };

                    // The dialog cannot be ignored. Only the OK result, shown as Contact Support,
                    // launches the support URL; Cancel does nothing.
                    _dialogService.ShowDialog(
                        Strings.ThreatInformationLongOutOfSyncTitle,
                        Strings.ThreatInformationLongOutOfSyncMessage,
                        canBeIgnored: false,
                        buttons: dialogActions,
                        callback: (action) =>
                        {
                            if (action.Result == ButtonResult.OK)
                            {
                                ProcessUtils.LaunchUrl(Strings.SupportCenterURL);
                            }
                        });

                    _shownLongOutOfSyncUpdateMessage = true;
                }
                return;
            }

            // Compares only the date part of the last stamp with today, and a null stamp always
            // differs. Example: a toast at 23:50 yesterday does not block one at 00:10 today.
            if (_settingsManager.Settings.ThreatProtection.LastDefinitionUpdateFailureNotifiedOn?.Date != DateTime.Now.Date)
            {
                // The click navigates to the settings tab with no section selected.
                // NotificationClickAction restores the window first if it is minimized.
                ShowError(Strings.AppNameAlias, Strings.ThreatInformationUpdateErrorTitle,
                    () => _aggregator.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionSettings, null)));
                // The stamp is saved after the toast is queued, which marks today as notified.
                _settingsManager.Settings.ThreatProtection.LastDefinitionUpdateFailureNotifiedOn = DateTime.Now;
                _settingsManager.Save(false);
            }
            else
            {
                _logger.LogWarning("Suppressing notification for failed threat protection update: Already shown today.");
            }
        }

        /// <summary>
        /// Both stamps are reset together, keyed on the first-failure stamp. Settings are saved
        /// only when that stamp was set, which avoids a write on every up-to-date status.
        /// </summary>
        private void ClearTrackedDefinitionUpdateFailure()
        {
            if (_settingsManager.Settings.ThreatProtection.FirstDefinitionUpdateFailureNotifiedOn != null)
            {
                _settingsManager.Settings.ThreatProtection.FirstDefinitionUpdateFailureNotifiedOn = null;
                _settingsManager.Settings.ThreatProtection.LastDefinitionUpdateFailureNotifiedOn = null;
                _settingsManager.Save(false);
            }
        }

        /// <summary>
        /// The messageKey is passed through as the visible message text. ShowNotification marshals
        /// to the display thread again inside this call. Exceptions, including blank-text errors,
        /// are logged here rather than thrown.
        /// </summary>
        private void ShowNotification(string messageKey, ScreenTab tab, ThreatProtectionSettingsType? settingsType = null)
        {
            UIHelper.RunOnDisplayThread(() =>
            {
                try
                {
                    ShowInfo(Strings.AppNameAlias, messageKey, () =>
                    {
                        WindowHelper.ShowWindow(WindowState.Normal);
                        _aggregator?.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, tab, settingsType));
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error occurred while showing notification with {messageKey} ScreenTab {tab}.");
                }
            });
        }

        /// <summary>
        /// The property pattern also rejects a null payload, so only non-null detections with
        /// IsActiveProtection set continue.
        /// </summary>
        private void OnFileMalwareDetected(FileMalware fileMalware)
        {
            // Only on-access detections raise a toast here; scan-time findings are
            // reported through the scan completion notification.
            // Mirrors the IsOnAccessQuarantine gate on OnFileQuarantined below.
            if (fileMalware is not { IsActiveProtection: true } detection)
                return;

            // Fire-and-forget. ShowDetectionNotificationAsync catches and logs its own exceptions,
            // so none go unobserved.
            _ = ShowDetectionNotificationAsync(
                Strings.ActiveProtection,
                Strings.CyviNorAntivirusBlockedAThreat,
                ThreatAction.BlockFile,
                detection.ToDeviceScanItem());
        }

        private void OnFileQuarantined(FileQuarantine quarantinedFile)
        {
            // Only on-access quarantines raise a toast. A null payload also fails the pattern and
            // returns.
            if (quarantinedFile is not { IsOnAccessQuarantine: true })
                return;

            _ = ShowDetectionNotificationAsync(
                Strings.ActiveProtection,
                Strings.CyviNorAntivirusBlockedAThreat,
                ThreatAction.Quarantine,
                quarantinedFile.ToDeviceScanItem());
        }

        private void OnNetworkAttackDetected(NetworkAttack networkAttack)
        {
            // Uses the general info-toast path rather than the notification manager. The click
            // opens the web protection tab at the network traffic blocking section.
            ShowNotification(Strings.BlockedNetworkTrafficAnomaly, ScreenTab.ThreatProtectionWebProtection, ThreatProtectionSettingsType.NetworkTrafficBlocking);
        }

        private void OnRansomwareDetected(Ransomware ransomware)
        {
            // A null ransomware payload yields a null scan item. Clicking then only navigates,
            // because OpenDeviceScanReport returns on null.
            _ = ShowDetectionNotificationAsync(
                Strings.AntiRansomware,
                Strings.CyviNorAntivirusBlockedAThreat,
                ThreatAction.BlockFile,
                ransomware is not null ? ransomware.ToDeviceScanItem(_logger) : null);
        }

        private void OnExploitDetected(Exploit exploit)
        {
            // As for ransomware, a null exploit leaves the toast without a report to open.
            _ = ShowDetectionNotificationAsync(
                Strings.AntiExploit,
                Strings.CyviNorAntivirusBlockedAThreat,
                ThreatAction.BlockFile,
                exploit is not null ? exploit.ToDeviceScanItem() : null);
        }

        private void OnAtcDetected(AtcDetection atcDetection)
        {
            // Uses the same null handling as the other detection handlers, with its own title.
            _ = ShowDetectionNotificationAsync(
                Strings.AdvancedActiveProtection,
                Strings.CyviNorAntivirusBlockedAThreat,
                ThreatAction.BlockFile,
                atcDetection is not null ? atcDetection.ToDeviceScanItem() : null);
        }

        /// <summary>
        /// Acts only on final scan states. InProgress records the start and cancels any held
        /// failure; Stopped, Skipped and unknown states are ignored.
        /// </summary>
        private void OnScanProgressReceived(ScanActivity progress)
        {
            if (progress is null)
                return;

            switch (progress.Status)
            {
                case ScanStatus.InProgress:
                    if (!string.IsNullOrEmpty(progress.ScanId))
                        _scanStartTimes.TryAdd(progress.ScanId, progress.Timestamp);
                    // A new scan makes an earlier failure report outdated, so the held toast is
                    // dropped without being shown.
                    DiscardPendingFailedScanNotification("a new scan started");
                    return;
                case ScanStatus.Stopped:
                case ScanStatus.Skipped:
                    return;
                case ScanStatus.Completed:
                case ScanStatus.Failed:
                    break;
                default:
                    return;
            }

            // Device scan user-facing notifications: a completed scan is shown as
            // information, a scan that ended in error as a held failure notification.
            // Events without a prior Started are still rendered, without a start time.
            var completedWithFailure = progress.Status == ScanStatus.Failed;

            // Suppress the routine all-clear when the user opted out; failures and
            // scans that found detections are always surfaced regardless of the setting.
            var suppressNoThreats = !completedWithFailure
                && progress.DetectedCount == 0
                && !_settingsManager.Settings.ThreatProtection.NotifyOnScanCompletedWithNoThreats;

            // TryRemove reads and removes the start time in one step, so each start time is used
            // by one completion at most. A missing or empty id leaves startTime null.
            DateTime? startTime = null;
            if (!string.IsNullOrEmpty(progress.ScanId)
                && _scanStartTimes.TryRemove(progress.ScanId, out var capturedStart))
            {
                startTime = capturedStart;
            }

            // Example: a Scheduled scan that Failed gets ScheduledDeviceScanFailed. Any other type
            // that Completed gets DeviceScanCompleted.
            var title = progress.Type switch
            {
                ScanType.Scheduled => completedWithFailure ? Strings.ScheduledDeviceScanFailed : Strings.ScheduledDeviceScanCompleted,
                _ => completedWithFailure ? Strings.DeviceScanFailed : Strings.DeviceScanCompleted,
            };

            // Example: DetectedCount 3 formats the blocked-threats message with 3. A failed scan
            // with 0 detections still shows NoThreatDetected as its message.
            var message = progress.DetectedCount > 0
                ? string.Format(Strings.CyviNorAntivirusBlockedThreatsFormat, progress.DetectedCount)
                : Strings.NoThreatDetected;

            var scan = progress.ToDeviceScanItem(startTime);
            // The report item for a failed scan is flagged as an agent-unavailable failure.
            if (completedWithFailure)
                scan.IsAgentUnavailableFailure = true;

            // The closure captures this scan item. A click switches to the device protection tab
            // and then opens the report dialog for the scan.
            Action openScanReport = () =>
            {
                _aggregator?.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionDeviceProtection, null));
                OpenDeviceScanReport(scan);
            };

            // Only failures are held. A later failure replaces an earlier held one, so at most one
            // failure toast is pending.
            if (completedWithFailure)
            {
                // Hold the failure until the agent reports its status or the hold elapses.
                HoldFailedScanNotification(() => ShowError(title, message, openScanReport));
            }
            else if (suppressNoThreats)
            {
                _logger?.LogInformation(
                    "Scan {ScanId} completed with no threats; notification suppressed by the user setting.",
                    progress.ScanId);
            }
            else
            {
                // Completed scans with detections, or with none when the user setting allows it,
                // are shown at once.
                ShowInfo(title, message, openScanReport);
            }
        }

        // Holds a failed-scan notification for up to FailedScanNotificationHold. It is shown
        // when the agent reports its status or the hold elapses, and dropped when a new scan starts.
        private void HoldFailedScanNotification(Action showNotification)
        {
            // The token is read before the lock. The clear call inside the lock cancels and
            // disposes the previous hold's source, which ends the older timer so it can never show
            // the newer action.
            var cts = new CancellationTokenSource();
            var token = cts.Token;

            lock (_pendingFailedScanLock)
            {
                ClearPendingFailedScanNotification();
                _pendingFailedScanNotification = showNotification;
                _pendingFailedScanCts = cts;
            }

            _logger?.LogInformation(
                "Holding the failed-scan notification for up to {HoldSeconds}s, waiting for the agent to come back.",
                FailedScanNotificationHold.TotalSeconds);

            // Fire-and-forget. The timer gets only its token and takes whatever is pending when it
            // fires; that is its own action, because any replacement cancels it.
            _ = ReleaseFailedScanNotificationAfterHoldAsync(token);
        }

        private async Task ReleaseFailedScanNotificationAfterHoldAsync(CancellationToken token)
        {
            try
            {
                // ConfigureAwait(false) resumes on a pool thread. The pending action reaches the
                // display thread through ShowNotification.
                await Task.Delay(FailedScanNotificationHold, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return; // The held notification was taken or discarded.
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                // The take is atomic under the lock. If an agent status or a new scan already took
                // or discarded the action, this returns null, so the toast shows at most once.
                var pending = TakePendingFailedScanNotification();
                if (pending is null)
                    return;

                _logger?.LogInformation(
                    "Agent did not come back within {HoldSeconds}s; showing the failed-scan notification now.",
                    FailedScanNotificationHold.TotalSeconds);
                pending();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error while showing the held failed-scan notification.");
            }
        }

        /// <summary>
        /// Logs only when there was something to drop, so routine scan starts stay quiet.
        /// </summary>
        private void DiscardPendingFailedScanNotification(string reason)
        {
            if (TakePendingFailedScanNotification() is null)
                return;

            _logger?.LogInformation("Discarding the held failed-scan notification because {Reason}.", reason);
        }

        /// <summary>
        /// Reads and clears under one lock. Exactly one of the hold timer, an agent status, or a
        /// new scan ends up with the action.
        /// </summary>
        private Action TakePendingFailedScanNotification()
        {
            lock (_pendingFailedScanLock)
            {
                var pending = _pendingFailedScanNotification;
                ClearPendingFailedScanNotification();
                return pending;
            }
        }

        /// <summary>
        /// Must run with _pendingFailedScanLock held, as both callers do. Cancel comes before
        /// Dispose so a waiting delay wakes with OperationCanceledException, and disposal errors
        /// are swallowed.
        /// </summary>
        private void ClearPendingFailedScanNotification()
        {
            _pendingFailedScanNotification = null;
            try
            {
                _pendingFailedScanCts?.Cancel();
                _pendingFailedScanCts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            _pendingFailedScanCts = null;
        }

        // A RUNNING agent clears the tracked definition update failure; RUNNING or
        // unavailable releases the held failed-scan notification at once.
        private void OnAgentStatusChanged(StatusInfo status)
        {
            // A null status gives a null Current, which falls to the default branch and leaves the
            // hold in place.
            var agentStatus = status?.Current;

            // A running agent clears the definition-failure tracking whether or not a scan toast
            // is held.
            if (agentStatus is AgentServiceStatus.Running)
                ClearTrackedDefinitionUpdateFailure();

            // Both NotRunning and Running end the hold. Any other status keeps waiting for a
            // definite state or the timer.
            switch (agentStatus)
            {
                case AgentServiceStatus.NotRunning:
                case AgentServiceStatus.Running:
                    break;
                default:
                    return;
            }

            var pending = TakePendingFailedScanNotification();
            if (pending is null)
                return;

            _logger?.LogInformation(
                "Agent is back up ({Status}); showing the held failed-scan notification.", agentStatus);
            // Runs on the thread that raised the status event. ShowError marshals the toast
            // itself.
            pending();
        }

        private async Task ShowDetectionNotificationAsync(
            string title,
            string message,
            ThreatAction threatAction,
            DeviceScanItem scan)
        {
            try
            {
                // Group carries the threat action, and the notification manager receives the whole
                // NotificationInfo.
                var notification = new NotificationInfo<ThreatAction>
                {
                    Group = threatAction,
                    Title = title,
                    Message = message,
                    IconType = ToolTipIcon.Info,
                    Action = () =>
                    {
                        _aggregator?.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionDeviceProtection, null));
                        OpenDeviceScanReport(scan);
                    }
                };

                // Any exception from building or sending the notification is logged below. The
                // fire-and-forget callers never see it.
                await _notificationManager.NotifyThreatAsync(notification);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error occurred while showing detection notification with title {title}.");
            }
        }
        private void OpenDeviceScanReport(DeviceScanItem scan)
        {
            // Detections without a convertible payload reach here with null and open nothing.
            if (scan == null) return;

            UIHelper.RunOnDisplayThread(() =>
            {
                try
                {
                    var parameters = new DialogParameters
                    {
                        { "Scan", scan }
                    };

                    // The dialog is resolved by its registered name and receives the scan under
                    // the "Scan" key. The result is ignored.
                    _dialogService.ShowDialog("DeviceScanReportView", parameters, (_) => { });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred while opening DeviceScanReportView for ScanId {scanId}.", scan?.AgentScanId);
                }
            });
        }

        private string GetErrorMessage(InstallerExitCode exitCode, RequestAction? action)
        {
            // Example: RebootRequiredServiceMarkedForDeletion maps to the restart message,
            // whatever the action. Codes with no arm here give a message only when the action is
            // Install.
            return exitCode switch
            {
                InstallerExitCode.ServiceStopped =>
                    Strings.ServiceStoppedUnexpectedly,
                InstallerExitCode.BlockedByDownloadPolicy =>
                    Strings.ThreatProtectionDownloadBlockedNotification,
                InstallerExitCode.InitializationError =>
                    Strings.ErrorInitializingThreatProtection,
                InstallerExitCode.RebootRequiredServiceMarkedForDeletion =>
                    Strings.RestartForThreatProtectionPro,
                _ when action == RequestAction.Install =>
                    Strings.ThreatProtectionNotInstalled,
                _ => null
            };
        }

        private void NotificationClickAction(Action onClick)
        {
            // The window is restored only when it is minimized. The click action always runs
            // afterwards, when one is supplied.
            if (ApplicationUIHelper.IsApplicationMinimized())
            {
                WindowHelper.ShowWindow(WindowState.Normal);
            }

            onClick?.Invoke();
        }

        private void NavigateToActivityTab()
        {
            // Unlike the other publishes, this one does not use a null-conditional. The
            // constructor guard makes the aggregator non-null.
            _aggregator.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionActivities, null));
        }

        private void ShowNotification(string title, string message, ToolTipIcon iconType, Action onClick)
        {
            // Validation runs on the caller's thread before marshalling, so a blank title or
            // message throws to the caller rather than on the display thread.
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("Title cannot be null or empty", nameof(title));
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentException("Message cannot be null or empty", nameof(message));
            }

            _logger?.LogDebug($"Showing notification with Title {title} message {message}.");
            UIHelper.RunOnDisplayThread(() =>
            {
                // Only the Error icon selects the error balloon. Every other ToolTipIcon value is
                // shown as info.
                if (iconType == ToolTipIcon.Error)
                {
                    NotificationIcon.ShowError(title, message, () =>
                    {
                        NotificationClickAction(onClick);
                    });
                }
                else
                {
                    NotificationIcon.ShowInfo(title, message, () =>
                    {
                        NotificationClickAction(onClick);
                    });
                }
            });
        }

        private void HandleNotificationClick(Action originalAction)
        {
            // Works like NotificationClickAction, restoring a minimized window and running the
            // action, but logs any exception instead of letting it escape.
            try
            {
                if (CyviNor.Helpers.ApplicationUIHelper.IsApplicationMinimized())
                {
                    WindowHelper.ShowWindow(WindowState.Normal);
                }

                originalAction?.Invoke();
            }
            catch (Exception ex) { _logger.LogError(ex, "Error occurred while handling notification click action."); }
        }

        private string GetErrorMessage(AgentServiceErrorCodes exitCode)
        {
            // Example: AgentSdkFailure and AgentUnknownFailure both map to
            // ErrorWithThreatProtectionPro. Any code without an arm falls back to
            // ProblemUpdatingThreatInformation, so this overload never returns null.
            return exitCode switch
            {
                AgentServiceErrorCodes.AgentUpdateFailure or
                AgentServiceErrorCodes.AgentDefinitionFailure =>
                    Strings.ProblemUpdatingThreatInformation,
                AgentServiceErrorCodes.AgentSdkFailure or
                AgentServiceErrorCodes.AgentUnknownFailure =>
                    Strings.ErrorWithThreatProtectionPro,
                AgentServiceErrorCodes.AgentServiceNotRunning =>
                    Strings.ReinstallThreatProtectionNotification,
                _ => Strings.ProblemUpdatingThreatInformation
            };
        }
    }
}
