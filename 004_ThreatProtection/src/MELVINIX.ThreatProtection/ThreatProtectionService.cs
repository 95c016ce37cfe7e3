/*
 * Connects the UI to a local threat-protection agent and its hosting Windows service over gRPC.
 * Request methods pass through SendSafeRequestAsync, which rejects a call whose RequiredState list
 * lacks the last known agent status, retries failures and wraps the outcome in an ActionResult.
 * Start launches a watchdog loop that waits for the service, then the agent, then copies the
 * agent's notification stream into a Channel; the channel reader hands each event to
 * ActivityFactory, which calls back into the IEventNotifier methods, and those re-raise it on the
 * WPF dispatcher. Status, scan-progress and telemetry-suppression state is shared across these
 * threads under separate locks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using Google.Protobuf.Collections;
using Grpc.Core;
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Telemetry.Constants;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Attributes;
using MELVINIX.ThreatProtection.Connections;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Exceptions;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;
using MELVINIX.ThreatProtection.Results;
using MELVINIX.ThreatProtection.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Tpservices;
using ScanId = Tpservices.ScanId;
using ScanType = MELVINIX.ThreatProtection.Enums.ScanType;
using ScanStatus = MELVINIX.ThreatProtection.Enums.ScanStatus;

namespace MELVINIX.ThreatProtection
{
    /// <summary>
    /// The base class maps each RequiredStateAttribute to the value ComputeValueFromAttribute
    /// returns, its AllowedStates, and SendSafeRequestAsync reads that value back with
    /// GetValue(caller) before every attributed request.
    /// </summary>
    public class ThreatProtectionService : AttributeCacheBase<RequiredStateAttribute, AgentServiceStatus[]>,
        IEventNotifier,
        IDisposable
    {
        /// <summary>
        /// Guards _lastAgentStatus during the compare-and-swap in NotifyAgentStatus and every read
        /// or write of _systemScanFeatureActive; both methods raise their events only after
        /// releasing it, so dispatcher handlers do not run while it is held.
        /// </summary>
        private readonly object _agentStatusLock = new object();
        /// <summary>
        /// Guards the in-progress scan snapshot and _lastTerminatedScanId. UpdateScanInProgressFlag
        /// fills them from the activity-handler thread, and FailInProgressScanOnAgentDown clears
        /// them from either the status path or the channel reader.
        /// </summary>
        private readonly object _inProgressScanLock = new object();

        // Last SystemScan feature active state reported by the agent; null until the first report.
        private bool? _systemScanFeatureActive;
        private const long ScanProgressForwardIntervalMs = 200; // ~5 progress refreshes(UI) per second
        /// <summary>
        /// Throttle state for ShouldDropScanProgressTick: id, time, detected count and reboot flag
        /// of the last tick that was forwarded, not of the last one received. Only that method
        /// touches these fields, without a lock.
        /// </summary>
        private string _lastScanProgressScanId;
        private long _lastScanProgressForwardTick;
        private int _lastScanProgressDetectedCount;
        private bool _lastScanProgressRebootRequired;

        // IsScanInProgress — true between a scan's first progress report and one of its terminal reports. Written from
        // the activity-handler thread, read from the UI thread → marshalled through Volatile (a plain bool may never
        // be observed up to date).
        private int _isScanInProgress;
        /// <summary>
        /// Id of the scan whose terminal report, or synthetic failure, was seen last; a later
        /// InProgress tick carrying this id is discarded, so it cannot set IsScanInProgress back to
        /// true.
        /// </summary>
        private string _lastTerminatedScanId;

        /// <summary>
        /// Snapshot of the running scan, kept so FailInProgressScanOnAgentDown can emit a Failed
        /// report with the last known type and counts when the agent disappears. The counts hold
        /// the largest values seen for the current id and are zeroed at every terminal event.
        /// </summary>
        private string _inProgressScanId;
        private ScanType _inProgressScanType;
        private int _inProgressScannedCount;
        private int _inProgressDetectedCount;
        /// <summary>
        /// Same value RecordPendingNotification writes by default: the count file holds no
        /// unhandled activity.
        /// </summary>
        public const int NoUnprocessedActivity = 0;

        /// <summary>
        /// Milliseconds between Windows service checks in PollUntilServiceIsRunningAsync;
        /// AgentStatusCheckInterval plays the same role for both agent polling loops.
        /// </summary>
        private const int ServiceStatusCheckInterval = 5000;
        private const int AgentStatusCheckInterval = 5000;
        private const int DefaultWaitMs = 1000;
        /// <summary>
        /// Passed to ServiceHelper.StartService as its timeout when the service is started
        /// automatically.
        /// </summary>
        private const int ServiceStartTimeoutSeconds = 15;
        private const int MaxDay = 30;
        /// <summary>
        /// Pause used in two places: by Stop between cancelling the token and disposing resources,
        /// and by the watchdog loop after completing the old activity channel and before creating
        /// the new one.
        /// </summary>
        private const int CleanupWaitIntervalMs = 1000;

        /// <summary>
        /// Replaced on every watchdog cycle. Unbounded, so the stream reader's WriteAsync does not
        /// wait on slow handlers; completing its writer ends the ProcessReceivedActivities loop
        /// bound to it.
        /// </summary>
        private Channel<ActivityEvent> _activityChannel;
        /// <summary>
        /// Task returned by Task.Factory.StartNew in StartMonitoring; Start tests it with IsRunning
        /// before launching another loop, and Stop disposes and clears it.
        /// </summary>
        private Task _serviceWatchdogTask;
        /// <summary>
        /// Created by StartMonitoring and cancelled by Stop. The polling loops, the stream reader,
        /// the channel reader and EnsureSystemScanEnabled all read this field directly rather than
        /// a captured token, so a replaced or cleared source affects them at their next read.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stored by Start and pushed by SetLogLevel to the service and then the agent on each
        /// watchdog cycle, so a restarted process receives it again.
        /// </summary>
        private LogEventLevel _logLevel;

        /// <summary>
        /// Reads under the lock and reports false until the first report arrives, since
        /// GetValueOrDefault maps null to false.
        /// </summary>
        public bool IsSystemScanFeatureActive
        {
            get
            {
                lock (_agentStatusLock)
                {
                    return _systemScanFeatureActive.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// 1 means in progress and 0 idle; Volatile.Read pairs with the Volatile.Write calls made
        /// under _inProgressScanLock.
        /// </summary>
        public bool IsScanInProgress => Volatile.Read(ref _isScanInProgress) != 0;

        /// <summary>
        /// Stores the agent's SystemScan state and raises SystemScanFeatureStatusChanged only on a
        /// change, deciding under the lock and raising after it. The first call always counts as a
        /// change because the stored value starts as null: a first report of false raises the
        /// event, a second false does not.
        /// </summary>
        private void NotifySystemScanFeatureStatus(bool isActive)
        {
            bool changed;
            lock (_agentStatusLock)
            {
                // True when nothing was stored yet or the stored value differs; the pattern tests
                // for null and binds the stored value in one step.
                changed = _systemScanFeatureActive is not { } active || active != isActive;
                _systemScanFeatureActive = isActive;
            }

            if (!changed) return;

            _logger.LogInformation("SystemScan feature active state changed: {IsActive}", isActive);
            SafeDispatcherInvokeEvent(SystemScanFeatureStatusChanged, isActive);
        }

        /// <summary>
        /// Looks only at the first SystemScan entry in Features; a null status, a null Features
        /// list, a missing entry or an inactive entry all yield false.
        /// </summary>
        private static bool HasActiveSystemScanFeature(AgentStatus status)
        {
            return status?.Features?.FirstOrDefault(f => f.Feature == FeatureType.SystemScan)?.Active == true;
        }

        /// <summary>
        /// Same lookup for the DefUpdate entry; its result goes to DefinitionStatus.Load when
        /// definition status is re-published after an agent status change.
        /// </summary>
        private static bool HasActiveDefUpdateFeature(AgentStatus status)
        {
            return status?.Features?.FirstOrDefault(f => f.Feature == FeatureType.DefUpdate)?.Active == true;
        }

        // Gate so that only one SystemScan enable check runs at a time.
        private int _systemScanEnableInFlight;

        // Returns true when the status actually changed.
        // Agent status is edge-triggered: an unchanged status returns false and raises no event.
        private bool NotifyAgentStatus(AgentServiceStatus currentStatus, AgentStatusActivity agentStatus = null)
        {
            // The compare and swap share one lock, so when the watchdog poll and a pushed activity
            // report the same new status, only one of them sees a change and raises
            // AgentStatusChanged.
            AgentServiceStatus previousStatus;
            var statusChanged = false;

            lock (_agentStatusLock)
            {
                previousStatus = _lastAgentStatus;

                if (previousStatus != currentStatus)
                {
                    _lastAgentStatus = currentStatus;
                    statusChanged = true;
                }
            }

            // Logged on every call, changed or not; the message is only built when Debug logging
            // is on.
            LogDebug(() => $"AgentStatus: PrevStatus = {previousStatus}, CurStatus = {currentStatus}");

            if (statusChanged)
            {
                // Previous holds the value from before the swap. The error codes stay null when no
                // AgentStatusActivity is supplied, as on the service-status path that reports
                // NotRunning.
                var statusInfo = GetStatusInfo(currentStatus, previousStatus, agentStatus);
                _logger.LogInformation("AgentStatus changed: {Status}", statusInfo);
                SafeDispatcherInvokeEvent(AgentStatusChanged, statusInfo);

                // The SystemScan check runs on a background job so the status handlers, which are awaited by the
                // watchdog loop, don't block on the agent's status / toggle RPCs.
                if (currentStatus is AgentServiceStatus.Running or AgentServiceStatus.NoFeaturesEnabled)
                {
                    EnsureSystemScanEnabled();
                }
                else
                {
                    // The agent left the running state while a scan was in flight — the scan can never finish, so
                    // report it as Failed instead of leaving the progress bar running against a dead agent.
                    FailInProgressScanOnAgentDown();
                }
            }

            return statusChanged;
        }

        /// <summary>
        /// Ends the tracked scan as Failed when the agent goes away. The check and the reset happen
        /// in one locked step, so of its two callers, a status change away from Running or
        /// NoFeaturesEnabled and a channel reader exiting without cancellation, only the first
        /// reports; the second finds _isScanInProgress at 0 and returns. Setting
        /// _lastTerminatedScanId also makes any buffered InProgress tick for this scan be dropped
        /// later.
        /// </summary>
        private void FailInProgressScanOnAgentDown()
        {
            string scanId;
            ScanType scanType;
            int scannedCount;
            int detectedCount;

            lock (_inProgressScanLock)
            {
                if (_isScanInProgress == 0)
                    return;

                scanId = _inProgressScanId;
                scanType = _inProgressScanType;
                scannedCount = _inProgressScannedCount;
                detectedCount = _inProgressDetectedCount;

                _lastTerminatedScanId = scanId;
                _inProgressScanId = null;
                _inProgressScannedCount = 0;
                _inProgressDetectedCount = 0;
                Volatile.Write(ref _isScanInProgress, 0);
            }

            _logger.LogWarning(
                "Agent is no longer running while a scan was in progress (ScanId={ScanId}, Scanned={ScannedCount}, Detected={DetectedCount}); reporting the scan as Failed.",
                scanId, scannedCount, detectedCount);

            // Records an Error-level ScanFailed event with failure_reason agent_down; tags carry
            // type and status, fields carry the id and the largest counts seen. Example: a full
            // scan stopped at 4,000 scanned and 2 detected reports exactly those numbers.
            _telemetryService.RecordEvent(TelemetryConstants.Events.ScanFailed,
                new Dictionary<string, string>
                {
                    { "module", "threat_protection" },
                    { "scan_type", scanType.ToString() },
                    { "scan_status", ScanStatus.Failed.ToString() },
                    { "failure_reason", "agent_down" },
                },
                new Dictionary<string, object>
                {
                    { "scan_id", scanId },
                    { "scanned_count", scannedCount },
                    { "detected_count", detectedCount },
                },
                TelemetryLevel.Error);

            // The synthetic Failed activity goes straight to ScanActivityReceived, skipping
            // UpdateScanInProgressFlag and ShouldDropScanProgressTick, because the flag was
            // already cleared above.
            SafeDispatcherInvokeEvent(ScanActivityReceived,
                ScanActivity.CreateFailed(scanId, scanType, scannedCount, detectedCount));
        }

        private StatusInfo GetStatusInfo(AgentServiceStatus current, AgentServiceStatus previous,
            AgentStatusActivity agentStatus)
        {
            return new StatusInfo
            {
                Current = current,
                Previous = previous,
                ErrorCode = agentStatus?.ErrorCode,
                InternalErrorCode = agentStatus?.InternalErrorCode
            };
        }

        /// <summary>
        /// Raises ServiceStatusChanged on a change. It takes no lock; all its callers are in
        /// PollUntilServiceIsRunningAsync. The watchdog resets _lastServiceStatus to Unknown at the
        /// start of each cycle, so the first poll of a cycle always raises the event.
        /// </summary>
        private void NotifyServiceStatus(AgentServiceStatus currentStatus)
        {
            var previousStatus = _lastServiceStatus;
            LogDebug(() => $"ServiceStatus: PrevStatus = {previousStatus}, CurStatus = {currentStatus}");
            if (previousStatus != currentStatus)
            {
                _logger.LogInformation("ServiceStatus changed: PrevStatus = {previousStatus}, CurStatus = {currentStatus}",
                    previousStatus, currentStatus);
                _lastServiceStatus = currentStatus;
                SafeDispatcherInvokeEvent(
                    ServiceStatusChanged,
                    previousStatus,
                    currentStatus
                );
            }

            // Runs on every poll, not just on a change: a stopped or missing service forces the
            // agent status to NotRunning. NotifyAgentStatus is edge-triggered, so only a poll that
            // changes the stored agent status raises AgentStatusChanged and, through it, fails any
            // scan still marked in progress.
            if (_lastServiceStatus is AgentServiceStatus.NotRunning or AgentServiceStatus.NotInstalled)
            {
                NotifyAgentStatus(AgentServiceStatus.NotRunning);
            }
        }

        /// <summary>
        /// Each IEventNotifier method is called by ActivityFactory.Handle from the channel reader
        /// in ProcessReceivedActivities; it logs lazily at Debug and re-raises the object on the
        /// dispatcher, holding up that reader until the handlers return.
        /// </summary>
        void IEventNotifier.NotifyActivityEvent(IActivity activity)
        {
            LogDebug(() => $"Activity = {activity}");
            SafeDispatcherInvokeEvent(NotificationReceived, activity);
        }

        void IEventNotifier.NotifyWebMalwareDetected(WebMalware notification)
        {
            LogDebug(() => $"Activity = {notification}");
            SafeDispatcherInvokeEvent(WebMalwareDetected, notification);
        }

        void IEventNotifier.NotifyFileDownloadBlocked(FileBlockedDownload notification)
        {
            LogDebug(() => $"Activity = {notification}");
            SafeDispatcherInvokeEvent(FileDownloadBlocked, notification);
        }

        void IEventNotifier.NotifyFileMalwareDetected(FileMalware notification)
        {
            LogDebug(() => $"Activity = {notification}");
            SafeDispatcherInvokeEvent(FileMalwareDetected, notification);
        }

        void IEventNotifier.NotifyNetworkAttackDetected(NetworkAttack notification)
        {
            LogDebug(() => $"Activity = {notification?.ActivityEvent}");
            SafeDispatcherInvokeEvent(NetworkAttackDetected, notification);
        }

        void IEventNotifier.NotifyAdwareDetected(Adware notification)
        {
            LogDebug(() => $"Activity = {notification}");
            SafeDispatcherInvokeEvent(AdwareDetected, notification);
        }

        void IEventNotifier.NotifyFileQuarantined(FileQuarantine fileQuarantine)
        {
            LogDebug(() => $"Activity = {fileQuarantine?.ActivityEvent}; Parsed data={fileQuarantine}");
            SafeDispatcherInvokeEvent(FileQuarantined, fileQuarantine);
        }

        void IEventNotifier.NotifyAtcDetected(AtcDetection notification)
        {
            LogDebug(() => $"Activity = {notification?.ActivityEvent}; Parsed data={notification}");
            SafeDispatcherInvokeEvent(AtcDetected, notification);
        }

        void IEventNotifier.NotifyExploitDetected(Exploit notification)
        {
            LogDebug(() => $"Activity = {notification?.ActivityEvent}; Parsed data={notification}");
            SafeDispatcherInvokeEvent(ExploitDetected, notification);
        }

        void IEventNotifier.NotifyRansomwareDetected(Ransomware notification)
        {
            LogDebug(() => $"Activity = {notification?.ActivityEvent}; Parsed data={notification}");
            SafeDispatcherInvokeEvent(RansomwareDetected, notification);
        }

        /// <summary>
        /// Forwards both arrays in one two-argument event, overall results first and today's
        /// second.
        /// </summary>
        void IEventNotifier.NotifyScanReport(ScanResult[] overallScanResults, ScanResult[] todayScanResults)
        {
            LogDebug(() => $"Activity : overall scan result = {overallScanResults} , todays scan result {todayScanResults}");
            SafeDispatcherInvokeEvent(ScanReportReceived, overallScanResults, todayScanResults);
        }

        /// <summary>
        /// The null-conditional accesses let a null counts object be logged and still dispatched.
        /// </summary>
        void IEventNotifier.NotifyProtectionBlockedCounts(ProtectionBlockedCounts counts)
        {
            LogDebug(() => $"Activity : blocked counts deviceProtection={counts?.DeviceProtectionBlocked}, activeProtection={counts?.ActiveProtectionBlocked}");
            SafeDispatcherInvokeEvent(ProtectionBlockedCountsReceived, counts);
        }

        /// <summary>
        /// Pushed status goes through the same edge-triggered NotifyAgentStatus as polled status,
        /// so a push and a poll reporting the same value raise one event. Unlike the poll, this
        /// path does not republish definition status or the SystemScan flag.
        /// </summary>
        void IEventNotifier.NotifyAgentStatusChange(AgentStatusActivity agentStatus)
        {
            LogDebug(() => $"Activity = {agentStatus?.ActivityEvent}; Status={agentStatus}");
            NotifyAgentStatus(agentStatus.Status, agentStatus);
        }

        /// <summary>
        /// Order matters: the flag update runs before throttling, so every tick, even one later
        /// dropped, keeps the in-progress snapshot current, and a stale tick rejected by the flag
        /// never reaches the throttle. A null activity passes both checks, resets the throttle's
        /// scan id and reaches the handlers.
        /// </summary>
        void IEventNotifier.NotifyScanActivity(ScanActivity scanActivity)
        {
            if (!UpdateScanInProgressFlag(scanActivity))
                return;

            if (ShouldDropScanProgressTick(scanActivity))
                return;

            LogDebug(() => $"Activity Event = {scanActivity?.ActivityEvent}; {scanActivity}");
            SafeDispatcherInvokeEvent(ScanActivityReceived, scanActivity);
        }

        // IsScanInProgress is a backend flag, deliberately decoupled from the ScanActivityReceived dispatch above —
        // the agent emits a terminal event on every scan, scheduled or not, so the flag reflects actual scan state
        // regardless of which UI screen subscribed. Returns false for a late in-progress tick of a scan that has
        // already ended, which is not forwarded either.
        private bool UpdateScanInProgressFlag(ScanActivity scanActivity)
        {
            // A null report leaves the scan state untouched and is still forwarded.
            if (scanActivity == null)
                return true;

            lock (_inProgressScanLock)
            {
                // Statuses not listed below change no state and are forwarded as usual.
                switch (scanActivity.Status)
                {
                    case ScanStatus.InProgress:
                    {
                        // The gRPC progress + terminal reports race (distinct threads and RPCs): terminal
                        // events can arrive out of order so a buffered in-progress tick lands after and would
                        // latch the flag.
                        if (!string.IsNullOrEmpty(scanActivity.ScanId) &&
                            string.Equals(scanActivity.ScanId, _lastTerminatedScanId,
                                StringComparison.OrdinalIgnoreCase))
                            return false;

                        // Parsed values are cumulative per scanId — remember the largest seen so the metrics
                        // carried by the terminal event aren't lost in the transition.
                        if (!string.Equals(scanActivity.ScanId, _inProgressScanId, StringComparison.OrdinalIgnoreCase))
                        {
                            // A new id starts its counts from zero. Example: scan A reached 500
                            // scanned; the first tick of scan B with 12 scanned stores 12, not
                            // Max(500, 12).
                            _inProgressScannedCount = 0;
                            _inProgressDetectedCount = 0;
                        }

                        _inProgressScanId = scanActivity.ScanId;
                        _inProgressScanType = scanActivity.Type;
                        // Within one id counts only grow, so an out-of-order tick cannot lower
                        // them. Example: ticks of 120 then 118 scanned leave 120.
                        _inProgressScannedCount = Math.Max(_inProgressScannedCount, scanActivity.ScannedCount);
                        _inProgressDetectedCount = Math.Max(_inProgressDetectedCount, scanActivity.DetectedCount);
                        Volatile.Write(ref _isScanInProgress, 1);
                        break;
                    }

                    // Every terminal status records the id and clears the snapshot, so a later
                    // FailInProgressScanOnAgentDown finds nothing to fail and a late InProgress
                    // tick of this id is rejected.
                    case ScanStatus.Completed:
                    case ScanStatus.Stopped:
                    case ScanStatus.Failed:
                    case ScanStatus.Skipped:
                        _lastTerminatedScanId = scanActivity.ScanId;
                        _inProgressScanId = null;
                        _inProgressScannedCount = 0;
                        _inProgressDetectedCount = 0;
                        Volatile.Write(ref _isScanInProgress, 0);
                        break;
                }
            }

            return true;
        }

        // Drops an in-progress progress tick that changes nothing the UI renders — the agent streams a fresh one per
        // FILE scanned (thousands a minute on a full scan), which would flood the UI dispatcher. Always forwards the
        // first tick, any tick with a different detected count, the first reboot-required signal, and a steady
        // heartbeat so the ticker's time-elapsed keeps advancing. Terminal reports are never dropped.
        private bool ShouldDropScanProgressTick(ScanActivity scanActivity)
        {
            // Null and non-progress reports are always forwarded and clear the last forwarded id,
            // so the next scan's first tick counts as firstTick even if it reuses an id.
            if (scanActivity == null || scanActivity.Status != ScanStatus.InProgress)
            {
                _lastScanProgressScanId = null;
                return false;
            }

            // Ids compare ignoring case, as in UpdateScanInProgressFlag.
            bool firstTick =
                !string.Equals(_lastScanProgressScanId, scanActivity.ScanId, StringComparison.OrdinalIgnoreCase);
            bool countChanged = scanActivity.DetectedCount != _lastScanProgressDetectedCount;
            // One-shot latch so handlers see the reboot-required signal once per scan.
            bool rebootNewlyRaised = scanActivity.RebootRequired && !_lastScanProgressRebootRequired;
            // Environment.TickCount64 counts milliseconds. Example: last forward at 10,000 and a
            // tick at 10,150 gives 150, below 200, so the tick is dropped unless another trigger
            // fires; a tick at 10,200 is forwarded.
            bool heartbeatDue = Environment.TickCount64 - _lastScanProgressForwardTick >= ScanProgressForwardIntervalMs;

            if (firstTick || countChanged || rebootNewlyRaised || heartbeatDue)
            {
                // State advances only on a forwarded tick, so countChanged compares against the
                // last count the UI saw and the heartbeat restarts from the last forward. The
                // stored reboot flag follows each forwarded tick, so once raised it stays latched
                // until the next scan's first tick replaces it.
                _lastScanProgressScanId = scanActivity.ScanId;
                _lastScanProgressForwardTick = Environment.TickCount64;
                _lastScanProgressDetectedCount = scanActivity.DetectedCount;
                _lastScanProgressRebootRequired = scanActivity.RebootRequired;
                return false;
            }

            return true;
        }

        void IEventNotifier.NotifyDefinitionUpdateStatus(DefinitionStatus status)
        {
            LogDebug(() => $"Activity Event = {status.ActivityEvent}; {status}");
            SafeDispatcherInvokeEvent(DefinitionStatusReceived, status);
        }

        void IEventNotifier.NotifyQuarantineCleared(QuarantineCleared quarantineClear)
        {
            LogDebug(() => $"Activity = {quarantineClear}");
            SafeDispatcherInvokeEvent(QuarantineClearDetected, quarantineClear);
        }

        void IEventNotifier.NotifyHistoryCleared(HistoryCleared historyCleared)
        {
            LogDebug(() => $"Activity = {historyCleared}");
            SafeDispatcherInvokeEvent(HistoryClearDetected, historyCleared);
        }

        void IEventNotifier.NotifyUrlScanError(UrlScanError urlScanError)
        {
            LogDebug(() => $"Activity Event = {urlScanError.ActivityEvent}; {urlScanError}");
            SafeDispatcherInvokeEvent(UrlScanErrorReceived, urlScanError);
        }

        void IEventNotifier.NotifyAntivirusDetectionReport(AntivirusDetectionReport antivirusConflict)
        {
            LogDebug(() => $"Activity Event Antivirus = {antivirusConflict.ActivityEvent}; {antivirusConflict}");
            SafeDispatcherInvokeEvent(AntivirusDetectionReportReceived, antivirusConflict);
        }

        void IEventNotifier.NotifyErrorActivity(ErrorActivity errorActivity)
        {
            LogDebug(() => $"Activity Event = {errorActivity.ActivityEvent}; {errorActivity}");
            SafeDispatcherInvokeEvent(ErrorActivityReceived, errorActivity);
        }

        /// <summary>
        /// Runs the handler through Dispatcher.Invoke, which blocks the calling thread until the UI
        /// thread has run it, or runs inline when already on that thread. A throwing handler is
        /// logged with the notifier's name from CallerMemberName and swallowed, so the activity and
        /// status loops carry on. A null event does nothing through eventCallback?.
        /// </summary>
        private void SafeDispatcherInvokeEvent<T>(Action<T> eventCallback, T args, [CallerMemberName]string caller = "")
        {
            try
            {
                try
                {
                    _dispatcher.Invoke(() => eventCallback?.Invoke(args));
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "[{caller}]Error while executing the call back on dispatcher thread", caller);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{caller}]Error while raising event on dispatcher thread", caller);
            }
        }

        /// <summary>
        /// Two-argument form of the same wrapper, used for ServiceStatusChanged and
        /// ScanReportReceived.
        /// </summary>
        private void SafeDispatcherInvokeEvent<T1, T2>(Action<T1, T2> eventCallback, T1 arg1, T2 arg2,
            [CallerMemberName] string caller = "")
        {
            try
            {
                try
                {
                    _dispatcher.Invoke(() => eventCallback?.Invoke(arg1, arg2));
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "[{caller}]Error while executing the call back on dispatcher thread", caller);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{caller}]Error while raising event on dispatcher thread", caller);
            }
        }

        /// <summary>
        /// One-shot: PollUntilServiceIsRunningAsync clears it after the first check that reads the
        /// service's status, so the service is started automatically at most once unless a caller
        /// sets it again.
        /// </summary>
        public bool AutoStartServiceIfNotRunning { get; set; } = true;

        /// <summary>
        /// Set at the end of Start under _initLock and cleared by Stop after the clients are
        /// disposed.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Turns on persisting the count of queued, not yet handled activities to a file in the
        /// cache directory; it must be set before Start for the previous session's count to be
        /// reported.
        /// </summary>
        public bool TrackPendingNotifications { get; set; }
        /// <summary>
        /// Converts agent detections to IThreat objects and routes each ActivityEvent from the
        /// channel to the matching IEventNotifier method.
        /// </summary>
        private readonly ActivityFactory _activityFactory = new ActivityFactory();

        private readonly TimeSpan _defaultLicenseExpirePeriod = TimeSpan.FromDays(1);

        /// <summary>
        /// Serializes Start and both locked phases of Stop.
        /// </summary>
        private readonly object _initLock = new object();
        /// <summary>
        /// Interval given to the process monitor once the service is confirmed running.
        /// </summary>
        private readonly TimeSpan ProcessMonitoringInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Start at Unknown and are reset to Unknown at the top of each watchdog cycle. Unknown is
        /// in no RequiredState list used here, so every attributed request fails at once until a
        /// poll records a real agent status, while unattributed calls such as GetAgentStatusAsync
        /// still go out.
        /// </summary>
        private AgentServiceStatus _lastAgentStatus = AgentServiceStatus.Unknown;
        private AgentServiceStatus _lastServiceStatus = AgentServiceStatus.Unknown;

        private DebugSettings _debugSettings { get; } = new DebugSettings();

        // Dedupes emission of grpc_request failures. Without this, a hot-looping caller can fire tens of events per
        // minute when the Agent stops serving — burning the Telemetry rate budget. The set clears once
        // a channel call succeeds, so a later distinct failure mode still gets reported.
        private readonly object _captureSuppressionLock = new object();
        /// <summary>
        /// Keys have the form grpc:caller:rootCauseType; a key present here means that failure was
        /// already sent to telemetry.
        /// </summary>
        private readonly HashSet<string> _capturedFailureKeys = new HashSet<string>();

        public ThreatProtectionService(ILoggerProvider loggerProvider,
            IConfiguration config,
            ProcessMonitorService processMonitorService,
            ITelemetryService telemetryService)
        {
            // Reads Application.Current.Dispatcher below, so the WPF application must exist before
            // construction; every event except UnprocessedActivityEventsDetected is raised on that
            // dispatcher. Both clients report connection failures to the same logging handler.
            _logger = (loggerProvider ?? throw new ArgumentNullException(nameof(loggerProvider)))
                .CreateLogger(nameof(ThreatProtectionService));
            _processMonitorService = processMonitorService ?? throw new ArgumentNullException(nameof(processMonitorService));
            _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));

            _dispatcher = System.Windows.Application.Current.Dispatcher;

            _agent = AgentClient.GetInstance(loggerProvider);
            _service = ServiceClient.GetInstance(loggerProvider);

            _agent.ConnectionFailed += HandleConnectionFailure;
            _service.ConnectionFailed += HandleConnectionFailure;

            // The service process is registered here, but the watchdog stops and starts the actual
            // monitoring each cycle; when the monitor reports the process gone, the agent process
            // is killed by name.
            _processMonitorService.AddProcessToMonitor(Strings.ThreatProtectionServiceProcessName);
            _processMonitorService.ProcessNotRunning += (_, _) =>
            {
                ProcessUtils.KillByName(Strings.ThreatProtectionAgentProcessName);
            };
        }

        /// <summary>
        /// Calls after the first log and return. Both directories must exist, else
        /// ArgumentException is thrown before any field changes. The count file path is set before
        /// ReportUnprocessedActivityEvents uses it; that call's task is not awaited, so its file
        /// work may finish after Start returns.
        /// </summary>
        public void Start(string cacheDir, string workingDir, LogEventLevel logLevel)
        {
            lock (_initLock)
            {
                if (IsInitialized)
                {
                    _logger.LogInformation("Threat protection service is already started...");
                    return;
                }

                if (!Directory.Exists(cacheDir))
                {
                    throw new ArgumentException("CacheDir does not exists", nameof(cacheDir));
                }

                if (!Directory.Exists(workingDir))
                {
                    throw new ArgumentException("WorkingDir does not exists", nameof(workingDir));
                }

                _logLevel = logLevel;
                _unprocessedActivityCountFilePath = Path.Combine(cacheDir, UnprocessedActivityFilename);

                ReportUnprocessedActivityEvents();

                // A watchdog task that has not completed is not started twice; after Stop the
                // field is null and a fresh loop starts.
                if (!IsRunning(_serviceWatchdogTask))
                {
                    StartMonitoring();
                }

                IsInitialized = true;
            }
        }

        /// <summary>
        /// Null, completed, cancelled or faulted all count as not running.
        /// </summary>
        private static bool IsRunning(Task task)
        {
            return task != null && !task.IsCompleted && !task.IsCanceled && !task.IsFaulted;
        }

        /// <summary>
        /// Cancels under the lock, then waits CleanupWaitIntervalMs outside it so loops watching
        /// the token can wind down before their token source and clients are disposed. As an async
        /// void method it cannot be awaited; exceptions are logged and sent to telemetry instead of
        /// escaping. Dispose calls this before marking itself disposed, so that call proceeds and
        /// later calls return immediately.
        /// </summary>
        public async void Stop()
        {
            try
            {
                lock (_initLock)
                {
                    if (_disposed)
                        return;

                    _cancellationTokenSource?.Cancel();
                }
                await Task.Delay(CleanupWaitIntervalMs);
                lock (_initLock)
                {
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                    _serviceWatchdogTask?.Dispose();
                    _serviceWatchdogTask = null;

                    _agent.Dispose();
                    _service.Dispose();
                    IsInitialized = false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during Threat Protection service Stop.");
                CaptureShutdownFailure(ex);
            }
        }

        /// <summary>
        /// Sends the exception with module, action and exception-type tags; a null exception sends
        /// nothing.
        /// </summary>
        private void CaptureShutdownFailure(Exception ex)
        {
            if (ex == null)
                return;

            var tags = new[]
            {
                new KeyValuePair<string, string>("module", "threat_protection"),
                new KeyValuePair<string, string>("Action", "shutdown"),
                new KeyValuePair<string, string>("error_type", ex.GetType().Name),
            };

            _telemetryService.RecordException(ex, tags);
        }
        #region Exclusions

        /// <summary>
        /// Adds the given folder or URL into the exclusion list.
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="urlPath"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ExcludeAsync(ObjectKind kind, string urlPath, CancellationToken token = default)
        {
            // A blank value throws ArgumentException before any request instead of returning a
            // failed ActionResult.
            if (string.IsNullOrWhiteSpace(urlPath))
            {
                throw new ArgumentException("Url/path cannot be null or empty.", nameof(urlPath));
            }

            // The message is built inside the lambda, so each retry sends a fresh request.
            // CallerMemberName gives every ExcludeAsync overload the same name, so they share one
            // allowed-state lookup; all carry the same RequiredState values.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                ExcludedPaths request = new ExcludedPaths()
                {
                    Type = kind
                };
                request.Paths.Add(urlPath);

                return _agent.ExcludePathsAsync(request, token);
            });

            // Validate turns a transport failure, a non-Success code or an error text into a
            // failed ActionResult.
            return Validate(response);
        }

        /// <summary>
        /// Adds the given folder or URL into the exclusion list.
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="urlPaths"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ExcludeAsync(ObjectKind kind, string[] urlPaths,
            CancellationToken token = default)
        {
            // A null array or any blank entry throws; an empty array passes and is sent with no
            // paths.
            if (urlPaths == null || urlPaths.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("Url/path cannot be null or empty.", nameof(urlPaths));
            }

            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                ExcludedPaths request = new ExcludedPaths()
                {
                    Type = kind
                };
                request.Paths.AddRange(urlPaths);

                return _agent.ExcludePathsAsync(request, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Adds the given exclusion list.
        /// </summary>
        /// <param name="list"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ExcludeAsync(ExclusionsList list, CancellationToken token = default)
        {
            if (list == null)
            {
                throw new ArgumentException("List cannot be null.", nameof(list));
            }

            // The list is sent as given; errors come back through Validate rather than as
            // exceptions.
            ActionResult<Response> response = await SendSafeRequestAsync(() => _agent.ExcludeAsync(list, token));

            return Validate(response);
        }

        /// <summary>
        /// Exclude the given list of paths that will exempt a file or folder from scanning.
        /// </summary>
        /// <param name="paths"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ExcludeAsync(ExcludedPaths paths, CancellationToken token = default)
        {
            // paths reaches the agent client without a null check.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.ExcludePathsAsync(paths, token);
            });

            return Validate(response);
        }

        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ExcludeReportIdResponse>> ExcludeAsync(
            string[] reportIds,
            CancellationToken token = default)
        {
            // Empty throws as well as null, unlike the path-array overloads, which accept an empty
            // array.
            if (reportIds is null || !reportIds.Any())
            {
                throw new ArgumentException("Cannot be null or empty.", nameof(reportIds));
            }

            var request = new ExcludeReportIdRequest();
            request.ReportIds.AddRange(reportIds);

            ActionResult<ExcludeReportIdResponse> response = await SendSafeRequestAsync(() => _agent.ExcludeAsync(request, token));

            // Returned without Validate, so a delivered reply reads as IsSuccess whatever its body
            // holds; callers inspect Data themselves.
            return response;
        }

        /// <summary>
        /// Removes the given folder or URL from the exclusion list.
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="urlPath"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RemoveExclusionsAsync(ObjectKind kind, string urlPath,
            CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(urlPath))
            {
                throw new ArgumentException("Url path cannot be null or empty.", nameof(urlPath));
            }

            // Mirrors the matching ExcludeAsync overload with RemoveExcludedPathsAsync; the
            // overloads share the name RemoveExclusionsAsync for the state lookup.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                ExcludedPaths request = new ExcludedPaths()
                {
                    Type = kind
                };
                request.Paths.Add(urlPath);

                return _agent.RemoveExcludedPathsAsync(request, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Removes the given folder or URL from the exclusion list.
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="urlPaths"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RemoveExclusionsAsync(ObjectKind kind, string[] urlPaths,
            CancellationToken token = default)
        {
            // Same rule as the path-array ExcludeAsync: null or any blank entry throws, an empty
            // array is sent.
            if (urlPaths == null || urlPaths.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("Url path cannot be null or empty.", nameof(urlPaths));
            }

            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                ExcludedPaths request = new ExcludedPaths()
                {
                    Type = kind
                };
                request.Paths.AddRange(urlPaths);

                return _agent.RemoveExcludedPathsAsync(request, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Removes the given list of exclusions.
        /// </summary>
        /// <param name="list"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RemoveExclusionsAsync(ExclusionsList list, CancellationToken token = default)
        {
            if (list == null)
            {
                throw new ArgumentException("list cannot be null.", nameof(list));
            }

            ActionResult<Response> response =
                await SendSafeRequestAsync(() => _agent.RemoveExclusionsAsync(list, token));

            return Validate(response);
        }

        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ExcludeReportIdResponse>> RemoveExclusionsAsync(
            string[] reportIds,
            CancellationToken token = default)
        {
            if (reportIds is null || !reportIds.Any())
            {
                throw new ArgumentException("Cannot be null or empty.", nameof(reportIds));
            }

            var request = new ExcludeReportIdRequest();
            request.ReportIds.AddRange(reportIds);

            // Like the report-id ExcludeAsync, returns the raw reply without Validate.
            ActionResult<ExcludeReportIdResponse> response =
                await SendSafeRequestAsync(() => _agent.RemoveExclusionsAsync(request, token));

            return response;
        }

        /// <summary>
        /// Removes the given list of exclusion.
        /// </summary>
        /// <param name="paths"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RemoveExclusionsAsync(ExcludedPaths paths, CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.RemoveExcludedPathsAsync(paths, token);
            });

            return Validate(response);
        }
        #endregion

        #region Status and License
        /// <summary>
        /// Gets the current status of the agent.
        /// </summary>
        public async Task<ActionResult<AgentStatus>> GetAgentStatusAsync(CancellationToken token = default)
        {
            // Goes to the service client, not the agent, and carries no RequiredState attribute,
            // so the state gate does not hold it back while the stored status is Unknown; the
            // polling loops and EnsureSystemScanEnabled depend on this.
            var status = await SendSafeRequestAsync(() =>
            {
                return _service.GetAgentStatusAsync(token);
            });

            // Data is null on failure, which the null-conditional turns into a null message.
            LogDebug(() => status.Data?.ToString());
            return status;
        }
        #endregion

        #region Updates
        /// <summary>
        /// Starts the update process to update virus definitions.
        /// </summary>
        [RequiredState(
            AgentServiceStatus.Running,
            AgentServiceStatus.InitializationError,
            AgentServiceStatus.NoFeaturesEnabled,
            AgentServiceStatus.LicenseInvalid)]
        public async Task<ActionResult> StartUpdateAsync(CancellationToken token = default)
        {
            // Also allowed in InitializationError and LicenseInvalid; StopUpdateAsync accepts the
            // first but not LicenseInvalid.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.StartUpdateAsync(token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Stops the update process to update virus definitions.
        /// </summary>
        [RequiredState(
            AgentServiceStatus.Running,
            AgentServiceStatus.InitializationError,
            AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> StopUpdateAsync(CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.StopUpdateAsync(token);
            });

            return Validate(response);
        }
        #endregion

        #region Feature and configuration
        /// <summary>
        /// Allows user to enable or disable a particular feature of the threat protection service selected by the user.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ToggleFeatureAsync(FeatureType featureType, bool enabled, CancellationToken token = default)
        {
            // EnsureSystemScanEnabled calls this after NotifyAgentStatus has stored Running or
            // NoFeaturesEnabled, so its state gate passes.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.ToggleFeatureAsync(featureType, enabled, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Gets the current configuration snapshot from the agent.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<Configurations>> GetConfigurationAsync(CancellationToken token = default)
        {
            ActionResult<Configurations> config = await SendSafeRequestAsync(() =>
            {
                return _agent.GetConfigurationAsync(token);
            });

            return config;
        }

        /// <summary>
        /// Sets the configuration for the agent. Accepts any additional configuration contract fields.
        /// </summary>
        [RequiredState(
            AgentServiceStatus.Running,
            AgentServiceStatus.NoFeaturesEnabled,
            AgentServiceStatus.LicenseInvalid)]
        public async Task<ActionResult> SetConfigurationAsync(Configurations configurations,
            CancellationToken token = default)
        {
            // Accepted in LicenseInvalid too; SetBlockWebPagePathAsync routes through here, so
            // this gate applies to it as well.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.SetConfigurationAsync(configurations, token);
            });

            return Validate(response);
        }

        #endregion
        #region Exclusions
        /// <summary>
        /// Gets all the configured exclusions list.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ExclusionItem[]>> GetAllExclusionsAsync(CancellationToken token = default)
        {
            var result = await SendSafeRequestAsync(() =>
            {
                return _agent.GetExclusionsAsync(token);
            });

            // A success is expected to carry Data. Groups are flattened into one item per path,
            // tagged with the group's kind. Example: a folder group with two paths and a URL group
            // with one give three items.
            if (result?.IsSuccess == false)
            {
                return ActionResult<ExclusionItem[]>.Failure(result.ErrorMessage, result.Exception);
            }

            var paths = result.Data.Exclusions
                .SelectMany(p => p.Paths.Select(path => new ExclusionItem(path, p.Type))).ToArray();
            return ActionResult<ExclusionItem[]>.Success(paths);
        }

        /// <summary>
        /// Gets the exclusion paths with different exclusion type specified.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ExcludedPaths>> GetExclusionsAsync(ObjectKind type, CancellationToken token = default)
        {
            var paths = await SendSafeRequestAsync(() =>
            {
                var excludeType = new ExcludeType()
                {
                    Type = type
                };
                return _agent.GetExclusionsAsync(excludeType, token);
            });

            return paths;
        }
        #endregion
        #region Quarantine
        /// <summary>
        /// Gets all the items in quarantine.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<FileQuarantine[]>> GetAllQuarantineItemsAsync(CancellationToken token = default)
        {
            // Pages are fetched ten at a time and only an empty page ends the loop, so a short
            // page still triggers one more request. Example: 23 items load from offsets 0, 10 and
            // 20 (10, 10 and 3 items), the request at 30 returns none, and the loop stops after
            // four calls. A failure on any page discards the pages already read.
            var items = new List<QuarantineItem>();
            var index = 0U;
            ActionResult<EnumerateResult> response;

            do
            {
                response = await SendSafeRequestAsync(() =>
                {
                    // index is captured by the lambda and read when SendSafeRequestAsync invokes
                    // it, so every attempt for a page uses that page's offset.
                    return _agent.GetQuarantineItemsAsync(index, 10, token);
                });

                if (!response.IsSuccess)
                {
                    return ActionResult<FileQuarantine[]>.Failure(response.ErrorMessage, response.Exception);
                }

                // A null Data or Items counts as an empty page and ends the loop.
                var quarantineItems = response.Data?.Items?.ToList() ?? new List<QuarantineItem>();
                items.AddRange(quarantineItems);

                index = quarantineItems.Count > 0 ? index + 10 : 0;
            } while (index != 0);

            var results = items
                .Select(quarantineItem =>
                    new FileQuarantine(quarantineItem)).ToArray();

            return ActionResult<FileQuarantine[]>.Success(results);
        }

        /// <summary>
        /// Removes the given item from the quarantine.
        /// </summary>
        /// <param name="quarantineId"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> DeleteQuarantineAsync(string quarantineId, CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                // A single id goes out as a one-element array through the same agent call as the
                // array overload.
                return _agent.DeleteQuarantineAsync(new[] { quarantineId }, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Removes the given items from the quarantine.
        /// </summary>
        /// <param name="quarantineIds"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> DeleteQuarantineAsync(string[] quarantineIds, CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.DeleteQuarantineAsync(quarantineIds, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Restores the sample from quarantine.
        /// </summary>
        /// <param name="quarantineId"></param>
        /// <param name="overwriteIfExist"></param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RestoreQuarantineAsync(
            string quarantineId,
            bool overwriteIfExist = true,
            bool deleteAfterRestore = true,
            string restorePath = "",
            bool exclude = true,
            CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                // Defaults pass true for overwrite, delete-after-restore and exclude, with an
                // empty restore path; each value is forwarded unchanged.
                return _agent.RestoreQuarantineAsync(quarantineId, overwriteIfExist, deleteAfterRestore, restorePath, exclude, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Restores every file the agent still holds in its RansomProtect backup store under the given group to its
        /// original path. Failures are logged and returned, never thrown.
        /// </summary>
        /// <param name="groupId">The RansomProtect backup group to restore in full.</param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RestoreRansomProtectBackupAsync(string groupId, CancellationToken token = default)
        {
            _logger.LogInformation(
                "Restoring RansomProtect backup group {GroupId} (overwrite, original location).",
                groupId);

            ActionResult<Response> response = await SendSafeRequestAsync(() => _agent.RestoreRansomProtectBackupAsync(groupId, token));

            _logger.LogInformation(
                "RansomProtect restore for group {GroupId} - transport success={IsSuccess}, code={Code}, message='{Message}'.",
                groupId, response?.IsSuccess, response?.Data?.Response_, response?.Data?.Error);

            // A transport failure goes through Validate; a delivered reply is checked here
            // instead, so the agent's own error text becomes the failure message.
            if (!response.IsSuccess)
                return Validate(response);

            if (response.Data?.Response_ != ResponseCodes.Success)
            {
                // Example: a non-Success code with an empty Error yields the message Unexpected
                // error; with Error set, that text is used.
                var reason = string.IsNullOrEmpty(response.Data?.Error) ? "Unexpected error" : response.Data.Error;
                _logger.LogWarning("RansomProtect restore for group {GroupId} failed - {Reason}", groupId, reason);
                return ActionResult.Failure(reason,
                    new System.Exception($"Response code : {response.Data?.Response_}"));
            }

            return ActionResult.Success();
        }

        /// <summary>
        /// Whether the agent still holds any file of the given RansomProtect backup group — the restore-button
        /// availability check. Any agent failure reports "available", so the restore stays offered.
        /// </summary>
        /// <param name="groupId">The RansomProtect backup group id.</param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<bool> HasRansomProtectBackupAsync(string groupId, CancellationToken token = default)
        {
            // An empty id returns false without a request, while a failed or empty reply returns
            // true so restore stays offered.
            if (string.IsNullOrEmpty(groupId))
                return false;

            ActionResult<BackedUpFileList> response =
                await SendSafeRequestAsync(() => _agent.ListRansomProtectBackupsAsync(token));

            if (!response.IsSuccess || response.Data == null)
            {
                _logger.LogWarning(
                    "Unable to list RansomProtect backups for group {GroupId} - assuming it is still restorable.",
                    groupId);
                return true;
            }

            // Matching ignores case; a null file entry yields a null group id and is not counted.
            // Example: a store of five files with two in the group returns true.
            var remaining = response.Data.Files.Count(file =>
                string.Equals(file?.GroupId, groupId, StringComparison.OrdinalIgnoreCase));

            _logger.LogInformation(
                "RansomProtect backup store holds {RemainingCount} file(s) for group {GroupId} (store total {TotalCount}).",
                remaining, groupId, response.Data.Files.Count);

            return remaining > 0;
        }
        #endregion
        #region Detections
        /// <summary>
        /// Gets all the detections present in history.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<IThreat[]>> GetAllDetectedItemsAsync(CancellationToken token = default)
        {
            var items = new List<Detection>();
            var index = 0U;
            ActionResult<DetectionList> response;

            do
            {
                response = await SendSafeRequestAsync(() =>
                {
                    return _agent.GetDetectedItemsAsync(index, 10, token);
                });

                if (!response.IsSuccess)
                {
                    return ActionResult<IThreat[]>.Failure(response.ErrorMessage, response.Exception);
                }

                // Same ten-per-page loop as the quarantine listing; a null Data ends paging like
                // an empty page.
                var detections = response.Data?.Detections.ToList() ?? new List<Detection>();
                items.AddRange(detections);

                index = detections.Count > 0 ? index + 10 : 0;
            } while (index != 0);

            // Detections that ActivityFactory cannot convert come back null and are dropped.
            var results = items
                .Select(detection => _activityFactory.Convert(detection))
                .Where(t => t != null)
                .ToArray();

            return ActionResult<IThreat[]>.Success(results);
        }
        #endregion
        #region Scan summary
        /// <summary>
        /// Gets the scan summary showing the count of infected and safe files.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScanSummary>> GetScanSummaryAsync(
            DateTime? startDate = null,
            uint interval = 0,
            CancellationToken token = default)
        {
            // Zero is sent when no start date is given. Otherwise DateTimeOffset's constructor
            // treats Local and Unspecified kinds as local time: midnight local at UTC+2 becomes
            // 22:00 UTC on the previous day.
            var unixTimeSeconds = 0L;
            if (startDate != null)
            {
                unixTimeSeconds = new DateTimeOffset(startDate.Value).ToUnixTimeSeconds();
            }

            return await SendSafeRequestAsync(() => _agent.GetScanSummaryAsync(unixTimeSeconds, interval, token));
        }

        /// <summary>
        /// Gets every persisted scan (manual and scheduled) from the agent in a single request.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScanHistoryRecord[]>> GetScanHistoryAsync(CancellationToken token = default)
        {
            ActionResult<ScanHistoryList> response =
                await SendSafeRequestAsync(() => _agent.GetScanHistoryAsync(0, 0, token));

            if (!response.IsSuccess)
            {
                return ActionResult<ScanHistoryRecord[]>.Failure(response.ErrorMessage, response.Exception);
            }

            // A null Data gives an empty array. Each entry goes through ToScanHistoryRecord, whose
            // ScanScope parse is not guarded here, so malformed JSON throws out of this method
            // instead of becoming a failure result.
            var results = response.Data?.Entries
                .Select(ToScanHistoryRecord)
                .ToArray() ?? Array.Empty<ScanHistoryRecord>();

            return ActionResult<ScanHistoryRecord[]>.Success(results);
        }

        [RequiredState(
            AgentServiceStatus.Running,
            AgentServiceStatus.LicenseInvalid)]
        public async Task<ActionResult<LicenseState>> GetLicenseAsync(CancellationToken token = default)
        {
           var licenseState = await SendSafeRequestAsync(() =>
            {
                return _agent.GetLicenseAsync(token);
            });

            return licenseState;
        }

        /// <summary>
        /// Gets the scan detections found through the given scanId.
        /// </summary>
        [RequiredState(
            AgentServiceStatus.Running,
            AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<IThreat[]>> GetScanDetectionsAsync(string scanId, CancellationToken token = default)
        {
            // An empty id yields a failure result rather than an exception, unlike the argument
            // checks elsewhere.
            if (string.IsNullOrEmpty(scanId))
            {
                return ActionResult<IThreat[]>.Failure("scanId is required.", null);
            }

            var response = await SendSafeRequestAsync(() => _agent.GetScanDetectionsAsync(scanId, token));
            if (!response.IsSuccess)
            {
                return ActionResult<IThreat[]>.Failure(response.ErrorMessage, response.Exception);
            }

            var results = response.Data?.Detections
                .Select(d => _activityFactory.Convert(d))
                .Where(t => t != null)
                .ToArray() ?? Array.Empty<IThreat>();

            return ActionResult<IThreat[]>.Success(results);
        }

        /// <summary>
        /// Updates the license of the agent.
        /// </summary>
        /// <param name="isLicensed">Activates or deactivates the license.</param>
        /// <param name="duration">Duration for which to set the license.</param>
        /// <param name="accessToken">Product specific license data</param>
        [RequiredState(
            AgentServiceStatus.Initializing,
            AgentServiceStatus.NoFeaturesEnabled,
            AgentServiceStatus.Running,
            AgentServiceStatus.LicenseInvalid)]
        public async Task<ActionResult<LicenseState>> SetLicenseAsync(bool isLicensed, TimeSpan duration,
            string accessToken, CancellationToken token = default)
        {
            // The log format shows hours, minutes and seconds without days, while TotalSeconds is
            // sent: a one-day duration logs 00:00:00 but sends 86400.
            _logger.LogInformation("Setting license with values {isActive};{duration}", isLicensed,
                duration.ToString(@"hh\:mm\:ss"));
            // Allowed in Initializing as well, so a license can be applied before the agent
            // reports Running.
            var licenseState = await SendSafeRequestAsync(() =>
            {
                return _agent.SetLicenseAsync(isLicensed, duration.TotalSeconds, accessToken, token);
            });

            return licenseState;
        }

        /// <summary>
        /// Clears history of detected items.
        /// </summary>
        /// <param name="detectionTypes">Detection types to be cleared from the results. If null returns all.</param>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ClearDetectionListAsync(ObjectKind[] detectionTypes = null, CancellationToken token = default)
        {
            ClearDetectionRequest request = new ClearDetectionRequest();

            // A null or empty array leaves ObjectKinds empty, the request the summary describes as
            // clearing every type.
            if (detectionTypes?.Length > 0)
            {
                request.ObjectKinds.AddRange(detectionTypes);
            }

            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.ClearDetectionListAsync(request, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Clears scan summaries.
        /// </summary>
        public async Task<ActionResult> ClearScanSummaryAsync(CancellationToken token = default)
        {
            // Carries no RequiredState attribute, so the state gate does not restrict it.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.ClearScanSummaryAsync(token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Clears all quarantined or released items.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ClearQuarantineAsync(CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.ClearQuarantineAsync(token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Cleanly shuts down the agent.
        /// </summary>
        /// <param name="clearLicense">Whether to clear the license at shutdown or not.</param>
        public async Task<ActionResult> StopAgentAsync(bool clearLicense = true, bool unloadDriver = true,
            bool waitToStop = false, CancellationToken token = default)
        {
            StopRequest request = new StopRequest()
            {
                ClearLicense = clearLicense,
                UnloadAgentDriver = unloadDriver,
                WaitForAgentToStop = waitToStop,
            };

            // Sent to the service client and not gated by state.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _service.StopAgentAsync(request, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Sets the threat protection agent log level to given value.
        /// </summary>
        /// <param name="logLevel"></param>
        public async Task<ActionResult> SetAgentLogConfigAsync(LogEventLevel logLevel, CancellationToken token = default)
        {
            _logger.LogInformation("Setting agent log level to {loglevel}", logLevel);
            // Unattributed, so SetLogLevel can run it in each watchdog cycle without a state
            // check.
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _agent.SetLogConfigurationAsync(logLevel, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Sets the threat protection service log level to the given value.
        /// </summary>
        /// <param name="logLevel">Specifies the log level to be set.</param>
        public async Task<ActionResult> SetServiceLogConfigAsync(LogEventLevel logLevel, CancellationToken token = default)
        {
            _logger.LogInformation("Setting service log level to {loglevel}", logLevel);
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                return _service.SetLogConfigurationAsync(logLevel, token);
            });

            return Validate(response);
        }

        /// <summary>
        /// Sets the path of the web page to be used as block page and entropy to validate the text injected.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="entropy"></param>
        public async Task<ActionResult> SetBlockWebPagePathAsync(string directory, string entropy, CancellationToken token = default)
        {
            // Nests two request wrappers: the outer one, named SetBlockWebPagePathAsync, has no
            // RequiredState, while the inner SetConfigurationAsync applies its own states and
            // retries. The inner call reports failures in its result rather than throwing, so the
            // outer wrapper normally succeeds; its retry only runs if the inner call throws.
            ActionResult<ActionResult> response = await SendSafeRequestAsync(() =>
            {
                var configurations = new Configurations
                {
                    WebConfiguration = new WebConfiguration
                    {
                        BlockPagePath = directory,
                        BlockPageEntropy = entropy
                    }
                };
                return SetConfigurationAsync(configurations, token);

            });

            // An outer success returns the inner ActionResult; an outer failure returns the
            // wrapper's own failure.
            return response.IsSuccess ? response.Data : response;
        }

        /// <summary>
        /// Gets the diagnostics information recorded by a specified subsystem.
        /// </summary>
        /// <param name="subsystem">Specifies the subsystem to be queried.</param>
        /// <param name="clearCrash">Specifies whether to clear the last crash record.</param>
        public async Task<ActionResult<QueryDiagnosticsResponse>> GetDiagnosticsInformationAsync(
            ThreatProtectionSubsystems subsystem, bool clearCrash,
            CancellationToken token = default)
        {
            // Unspecified fails without a request; Service goes to the service client and every
            // other value to the agent client.
            if (subsystem == ThreatProtectionSubsystems.Unspecified)
            {
                return ActionResult<QueryDiagnosticsResponse>.Failure("No subsystem specified", null);
            }

            ActionResult<QueryDiagnosticsResponse> response =
                await SendSafeRequestAsync(() =>
                {
                    return subsystem == ThreatProtectionSubsystems.Service
                        ? _service.GetDiagnosticsInformationAsync(clearCrash, token)
                        : _agent.GetDiagnosticsInformationAsync(clearCrash, token);
                });

            return response;
        }

        #endregion
        #region Scan
        /// <summary>
        /// Initiates a new scan in the agent based on the options provided in the request.
        /// </summary>
        /// <param name="request">Parameters used to define the scan.</param>
        /// <returns>
        /// On success, <c>Data</c> holds the agent's scan creation response.
        /// On failure, <c>ActionResult</c> carries the error message and any underlying exception.
        /// </returns>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScanCreateResponse>> CreateScanAsync(ScanCreateRequest request,
            CancellationToken token = default)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Throws on a null request; transport failures return in the result and the reply is
            // passed back without Validate.
            ActionResult<ScanCreateResponse> response =
                await SendSafeRequestAsync(() => _agent.ScanCreateAsync(request, token));

            return response;
        }

        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScheduledScanList>> GetScheduledScansAsync(CancellationToken token = default)
        {
            ActionResult<ScheduledScanList> result =
                await SendSafeRequestAsync(() => _agent.GetScheduledScansAsync(token));

            return result;
        }

        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScheduledScanInfo>> GetScheduledScanInfoAsync(CancellationToken token = default)
        {
            ActionResult<ScheduledScanInfo> result =
                await SendSafeRequestAsync(() => _agent.GetScheduledScanInfoAsync(token));

            return result;
        }

        /// <summary>
        /// Schedules the scan based on the provided scan request.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ScheduleScansAsync(ScheduledScan scan, CancellationToken token = default)
        {
            if (scan == null)
                throw new ArgumentNullException(nameof(scan));

            ActionResult<Response> response =
                await SendSafeRequestAsync(() => _agent.ScheduleScansAsync(scan, token));

            return Validate(response);
        }

        /// <summary>
        /// Removes a scheduled scan by its unique identifier.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> RemoveScheduledScanAsync(ScheduledScanId id, CancellationToken token = default)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            ActionResult<Response> response =
                await SendSafeRequestAsync(() => _agent.RemoveScheduledScanAsync(id, token));

            return Validate(response);
        }

        /// <summary>
        /// Sends a request to scan with the given specification.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult<ScanCreateResponse>> ScanCreateAsync(ScanCreateRequest request,
            CancellationToken token = default)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Sends the same agent call as CreateScanAsync under its own RequiredState entry.
            ActionResult<ScanCreateResponse> result =
                await SendSafeRequestAsync(() => _agent.ScanCreateAsync(request, token));

            return result;
        }

        /// <summary>
        /// Sends a request to stop the ongoing scan.
        /// </summary>
        [RequiredState(AgentServiceStatus.Running, AgentServiceStatus.NoFeaturesEnabled)]
        public async Task<ActionResult> ScanStopAsync(ScanId id, CancellationToken token = default)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            ActionResult<Response> response =
                await SendSafeRequestAsync(() => _agent.ScanStopAsync(id, token));

            return Validate(response);
        }

        /// <summary>
        /// Sends a request to set parent process.
        /// </summary>
        public async Task<ActionResult> SetParentProcessAsync(int processId, CancellationToken token = default)
        {
            ActionResult<Response> response = await SendSafeRequestAsync(() =>
            {
                // Sent to the service client without a state gate.
                return _service.SetParentProcessAsync(processId, token);
            });

            return Validate(response);
        }
        #endregion

        /// <summary>
        /// Polls service controller status until the service reaches Running.
        /// </summary>
        private async Task<bool> PollUntilServiceIsRunningAsync()
        {
            // Only ServiceControllerStatus.Running maps to Running; every other state,
            // StartPending included, counts as NotRunning. Any exception while querying, such as
            // when the service does not exist, reports NotInstalled and polling continues.
            string serviceName = Strings.ThreatProtectionServiceName;

            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    var status = AgentServiceStatus.Unknown;

                    using var serviceController = new ServiceController(serviceName);
                    status = serviceController.Status switch
                    {
                        ServiceControllerStatus.Running => AgentServiceStatus.Running,
                        _ => AgentServiceStatus.NotRunning
                    };

                    // First NotRunning with auto-start on: the flag is cleared, Initializing is
                    // reported, the start runs on the thread pool, and continue skips the delay so
                    // the result is checked at once. Example: Stopped, start succeeds, the next
                    // pass sees Running and returns true; if the start fails, the next pass
                    // reports NotRunning and polling goes on every five seconds.
                    if (status == AgentServiceStatus.NotRunning && AutoStartServiceIfNotRunning)
                    {
                        AutoStartServiceIfNotRunning = false;
                        status = AgentServiceStatus.Initializing;
                        NotifyServiceStatus(status);

                        await Task.Run(() =>
                        {
                            try
                            {
                                // Errors are logged here and not rethrown, so the loop re-reads
                                // the status either way.
                                ServiceHelper.StartService(serviceName, ServiceStartTimeoutSeconds);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, $"Error when starting service {serviceName}");
                            }
                        });

                        continue;
                    }

                    AutoStartServiceIfNotRunning = false;
                    NotifyServiceStatus(status);

                    if (status == AgentServiceStatus.Running)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error checking service: {message}", ex.Message);
                    NotifyServiceStatus(AgentServiceStatus.NotInstalled);
                }

                try
                {
                    // Cancellation during the wait ends the loop and the method returns false,
                    // which breaks the watchdog loop.
                    await Task.Delay(ServiceStatusCheckInterval, _cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            _logger.LogInformation("Cancellation requested for the existing service status polling loop.");

            return false;
        }

        /// <summary>
        /// Polls agent status until the gRPC agent service is reachable.
        /// </summary>
        private async Task<bool> PollUntilAgentIsRunningAsync()
        {
            // Checks every five seconds until IsAgentRunning returns true; cancellation returns
            // false and ends the watchdog.
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                if (await IsAgentRunning().ConfigureAwait(false))
                {
                    return true;
                }

                try
                {
                    await Task.Delay(AgentStatusCheckInterval, _cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            _logger.LogInformation("Cancellation requested for the existing agent status polling loop.");

            return false;
        }

        /// <summary>
        /// Queries the agent status via gRPC and determines whether the agent is running.
        /// </summary>
        private async Task<bool> IsAgentRunning()
        {
            // A failed request returns false without touching the stored agent status or the
            // SystemScan flag.
            var status = AgentServiceStatus.Unknown;

            ActionResult<AgentStatus> agentStatus =
                await GetAgentStatusAsync(_cancellationTokenSource.Token).ConfigureAwait(false);

            var isAgentRunning = false;

            if (agentStatus.IsSuccess)
            {
                // An enum cast by numeric value, so AgentServiceStatus must keep the same numbers
                // as the protocol's status enum.
                status = (AgentServiceStatus) agentStatus.Data.Status;
                NotifySystemScanFeatureStatus(HasActiveSystemScanFeature(agentStatus.Data));

                var activity = AgentStatusActivity.Convert(agentStatus.Data);

                // The definition status is only re-published when the agent status actually changed.
                if (NotifyAgentStatus(status, activity))
                {
                    // On every connect/reconnect the agent status is the catch-up path for the definition status,
                    // since push notifications may have been missed while the agent restarted.
                    var defUpdateStatus = DefinitionStatus.Load(agentStatus.Data.DefStatus, HasActiveDefUpdateFeature(agentStatus.Data));
                    ((IEventNotifier)this).NotifyDefinitionUpdateStatus(defUpdateStatus);
                }

                // Any status other than Unknown and NotRunning counts as running, Initializing and
                // LicenseInvalid included.
                isAgentRunning = status != AgentServiceStatus.Unknown && status != AgentServiceStatus.NotRunning;
            }

            return isAgentRunning;
        }

        /// <summary>
        /// Keeps polling agent status until the activity stream has started processing, so status updates reach the
        /// UI meanwhile. Exits when cancellation is requested or a polling failure occurs — the monitor loop will reattempt.
        /// </summary>
        private async Task<bool> PollAgentStatusUntilStreamStartsAsync()
        {
            try
            {
                // Polls at least once before checking _processingNotification and stops at the
                // first check after ProcessNotificationStream sets it. It always returns false;
                // StartMonitoring does not await it, so it runs beside the stream reader.
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    var status = _lastAgentStatus;

                    ActionResult<AgentStatus> agentStatus =
                        await GetAgentStatusAsync(_cancellationTokenSource.Token).ConfigureAwait(false);

                    if (agentStatus.IsSuccess)
                    {
                        status = (AgentServiceStatus) agentStatus.Data.Status;
                        NotifySystemScanFeatureStatus(HasActiveSystemScanFeature(agentStatus.Data));

                        var activity = AgentStatusActivity.Convert(agentStatus.Data);
                        // As in IsAgentRunning, definition status is re-sent only when the agent
                        // status changed.
                        if (NotifyAgentStatus(status, activity))
                        {
                            var defUpdateStatus = DefinitionStatus.Load(agentStatus.Data.DefStatus, HasActiveDefUpdateFeature(agentStatus.Data));
                            ((IEventNotifier)this).NotifyDefinitionUpdateStatus(defUpdateStatus);
                        }
                    }

                    if (_processingNotification)
                        break;

                    try
                    {
                        await Task.Delay(AgentStatusCheckInterval, _cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while checking the agent status.");
            }

            _logger.LogInformation("Cancellation requested for the extended agent status polling loop.");
            return false;
        }

        /// <summary>
        /// Maps an agent scan-history entry onto the UI/store model. Timestamps are converted to local time; the
        /// other fields pass through.
        /// </summary>
        private ScanHistoryRecord ToScanHistoryRecord(ScanHistoryEntry entry)
        {
            // Any origin other than Scheduled becomes Manual. Times are Unix seconds turned into
            // local DateTime, so a StartedAt of 0 shows the epoch in local time; EndedAt stays
            // null unless the entry has that field set. A blank ScanScope gives null; otherwise
            // default JsonSerializer options apply, so property names must match ScanScopeInfo
            // exactly, case included.
            return new ScanHistoryRecord
            {
                ScanId = entry.ScanId?.Id,
                Origin = entry.ScanOrigin == ScanOrigin.Scheduled ? ScanType.Scheduled : ScanType.Manual,
                Kind = MapScanKind(entry.ScanType),
                Status = MapScanHistoryStatus(entry.Status),
                StartedAt = DateTimeOffset.FromUnixTimeSeconds(entry.StartedAt).LocalDateTime,
                EndedAt = entry.HasEndedAt ? DateTimeOffset.FromUnixTimeSeconds(entry.EndedAt).LocalDateTime : null,
                ScannedCount = entry.ScannedCount,
                DetectionCount = entry.DetectionCount,
                ScanScope = string.IsNullOrWhiteSpace(entry.ScanScope)
                    ? null
                    : JsonSerializer.Deserialize<ScanScopeInfo>(entry.ScanScope),
            };
        }

        private ScanHistoryStatus MapScanHistoryStatus(ScanHistoryEntry.Types.Status status)
        {
            // An unknown agent status maps to Running with a warning, so such an entry shows as
            // still running.
            switch (status)
            {
                case ScanHistoryEntry.Types.Status.Running:
                    return ScanHistoryStatus.Running;

                case ScanHistoryEntry.Types.Status.Completed:
                    return ScanHistoryStatus.Completed;

                case ScanHistoryEntry.Types.Status.Stopped:
                    return ScanHistoryStatus.Stopped;

                case ScanHistoryEntry.Types.Status.Failed:
                    return ScanHistoryStatus.Failed;

                case ScanHistoryEntry.Types.Status.Skipped:
                    return ScanHistoryStatus.Skipped;

                default:
                    _logger.LogWarning(
                        "Unmapped agent scan-history status '{Status}'; defaulting to Running.", status);
                    return ScanHistoryStatus.Running;
            }
        }

        /// <summary>
        /// <see cref="ScanType.Scheduled"/> is excluded — it's an origin, not a kind, and is handled before this is
        /// called. An unmapped value defaults to Quick with a warning.
        /// </summary>
        private ScanKind MapScanKind(Tpservices.ScanType scanType)
        {
            switch (scanType)
            {
                case Tpservices.ScanType.Quick:
                    return ScanKind.Quick;

                case Tpservices.ScanType.Full:
                    return ScanKind.Full;

                case Tpservices.ScanType.Custom:
                    return ScanKind.Custom;

                default:
                    _logger.LogWarning(
                        "Unmapped agent scan type '{ScanType}'; defaulting to Quick.", scanType);
                    return ScanKind.Quick;
            }
        }

        /// <summary>
        /// Fire-and-forget corrective action: if the agent does not report the SystemScan feature as active, enables it
        /// and publishes the resulting state. Only one check runs at a time.
        /// </summary>
        private void EnsureSystemScanEnabled()
        {
            // Returns at once when a check is already running. The work runs on the thread pool,
            // so NotifyAgentStatus does not wait on the status and toggle RPCs.
            if (Interlocked.CompareExchange(ref _systemScanEnableInFlight, 1, 0) != 0)
                return;

            // Errors are logged in the catch; finally releases the gate on every path, including
            // the early return for an already active feature.
            _ = Task.Run(async () =>
            {
                try
                {
                    ActionResult<AgentStatus> status =
                        await GetAgentStatusAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
                    // A failed status request leaves systemScan null, so the toggle is still
                    // attempted.
                    FeatureStatus systemScan = status.IsSuccess
                        ? status.Data.Features?.FirstOrDefault(f => f.Feature == FeatureType.SystemScan)
                        : null;

                    // Only skip the toggle when the feature is confirmed active.
                    if (status.IsSuccess && systemScan?.Active == true)
                    {
                        NotifySystemScanFeatureStatus(true);
                        return;
                    }

                    // ToggleFeatureAsync's state gate passes because NotifyAgentStatus stored
                    // Running or NoFeaturesEnabled before starting this check.
                    ActionResult toggle =
                        await ToggleFeatureAsync(FeatureType.SystemScan, true, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);

                    if (!toggle.IsSuccess)
                    {
                        _logger.LogWarning(
                            "Failed to enable SystemScan feature. Error - {Error}", toggle.ErrorMessage);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "SystemScan feature was disabled — re-enabled it.");
                    }

                    // The toggle's outcome is published as the feature state, so a failed enable
                    // reports the feature as inactive.
                    NotifySystemScanFeatureStatus(toggle.IsSuccess);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error while enabling SystemScan feature.");
                }
                // Release the in-flight gate so a later status transition can run the check again.
                finally
                {
                    Interlocked.Exchange(ref _systemScanEnableInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Maintains a long running gRPC stream to receive notifications from the agent.
        /// </summary>
        private async Task<bool> ProcessNotificationStream()
        {
            _logger.LogInformation("Starting stream processing loop...");

            try
            {
                // Set before reading begins, which lets PollAgentStatusUntilStreamStartsAsync stop
                // at its next check.
                _processingNotification = true;

                await foreach (var activity in _agent.MonitorActivityAsync(_cancellationTokenSource.Token))
                {
                    if (activity == null)
                        continue;

                    try
                    {
                        // WriteAsync on the unbounded channel completes at once unless the writer
                        // was completed or the token fired; such a failure is logged and reading
                        // continues.
                        await _activityChannel.Writer.WriteAsync(activity, _cancellationTokenSource.Token)
                            .ConfigureAwait(false);

                        // Incremented only after a successful write, so the count matches what the
                        // reader will later decrement.
                        Interlocked.Increment(ref _pendingNotificationCount);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception while writing to notification channel.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("ProcessNotificationStream was cancelled.");
            }
            catch (RpcException ex) when (ex.InnerException is OperationCanceledException)
            {
                _logger.LogInformation("ProcessNotificationStream was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in ProcessNotificationStream while reading from MonitorActivityAsync.");
            }

            // Every way out of the stream, normal end, cancellation or fault, clears the flag and
            // completes the writer.
            _processingNotification = false;

            // Completing the writer lets the reader drain what is already queued and then leave
            // its loop.
            _activityChannel?.Writer?.TryComplete();

            _logger.LogInformation("Exiting stream processing loop...");

            // True means the loop ended through cancellation or after the token source was
            // cleared.
            return _cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// Spawns a thread to monitor and process agent notification/alerts.
        /// </summary>
        private void StartMonitoring()
        {
            // Each pass of the loop is one connection cycle: wait for the service, start process
            // monitoring, set the service log level, wait for the agent, set the agent log level,
            // swap the channel, then read the stream until it ends. A stream ending without
            // cancellation starts a new pass; a polling method returning false breaks out.
            // Exceptions are logged and the next pass begins at once.
            _cancellationTokenSource = new CancellationTokenSource();

            _serviceWatchdogTask = Task.Factory.StartNew(async () =>
            {
                while (_cancellationTokenSource?.IsCancellationRequested == false)
                {
                    try
                    {
                        // Resetting both to Unknown makes the next polls count as changes, so
                        // status events and the SystemScan check fire again on every reconnect,
                        // and attributed requests are held back until the agent reports.
                        _lastAgentStatus = _lastServiceStatus = AgentServiceStatus.Unknown;
                        // Process monitoring stays off while the service is awaited and is
                        // switched on only once it runs.
                        await _processMonitorService.StopMonitoringAsync();

                        if (!await PollUntilServiceIsRunningAsync().ConfigureAwait(false))
                            break;

                        _processMonitorService.StartMonitoring(ProcessMonitoringInterval);

                        await SetLogLevel(isAgent: false); // Set Service Log level

                        if (!await PollUntilAgentIsRunningAsync().ConfigureAwait(false))
                            break;

                        await SetLogLevel(); // Set Agent log level

                        // Complete the notification channel for stale workload
                        _activityChannel?.Writer?.TryComplete();
                        // The pause gives the previous reader time to drain the completed channel
                        // before the field points to a new one.
                        await Task.Delay(CleanupWaitIntervalMs).ConfigureAwait(false);

                        // Initialize new channel for tracking activity
                        _activityChannel = Channel.CreateUnbounded<ActivityEvent>();

                        // Not awaited; keeps publishing agent status until the stream reader sets
                        // _processingNotification.
                        PollAgentStatusUntilStreamStartsAsync();

                        // Not awaited: processes the channel alongside the stream reader below
                        ProcessReceivedActivities();

                        // Returns when the agent stream ends. The writer is completed by then, so
                        // the reader started above exits and, unless cancellation was requested,
                        // reports any in-progress scan as Failed.
                        await ProcessNotificationStream().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in monitoring loop");
                    }
                }

                _logger.LogInformation("Monitoring loop has been terminated...");
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reads the received activities from the channel and dispatches them to their handlers.
        /// </summary>
        private async Task<bool> ProcessReceivedActivities()
        {
            _logger.LogInformation("Starting activity processing loop...");

            try
            {
                // The reader binds to the channel current at this point, so a later swap of the
                // field does not affect it; the loop ends when that channel's writer completes or
                // the token is cancelled.
                await foreach (ActivityEvent activity in _activityChannel.Reader.ReadAllAsync(_cancellationTokenSource.Token))
                {
                    try
                    {
                        // A handler exception is logged and the next activity is still processed;
                        // the pending count is decremented either way.
                        _activityFactory.Handle(this, activity);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception in ProcessNotificationQueue while handling ActivityEvent {event}", activity);
                    }

                    Interlocked.Decrement(ref _pendingNotificationCount);

                    // CompareExchange with equal values is an atomic read. Example: with three
                    // activities queued, handling one writes 2 to the count file when tracking is
                    // on.
                    await RecordPendingNotification(Interlocked.CompareExchange(ref _pendingNotificationCount, 0, 0))
                        .ConfigureAwait(false);
                }

                // Once the channel drains normally, the file is reset to 0.
                await RecordPendingNotification().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("ProcessNotificationQueue was cancelled.");
            }
            catch (ChannelClosedException)
            {
                _logger.LogInformation("Channel has been closed, stopping queue processing.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected exception in ProcessNotificationQueue.");
            }

            _logger.LogInformation("Exiting activity processing loop...");

            // Only a stream that ended without cancellation, such as an agent crash, fails a scan
            // still in progress; the cancellation from Stop skips this.
            if (_cancellationTokenSource?.IsCancellationRequested == false)
            {
                FailInProgressScanOnAgentDown();
            }

            return true;
        }

        /// <summary>
        /// Overwrites the file with the count as plain text; does nothing unless
        /// TrackPendingNotifications is set, and logs write errors at Information level.
        /// </summary>
        private async Task RecordPendingNotification(int count = 0)
        {
            if (!TrackPendingNotifications)
            {
                return;
            }

            try
            {
                await File.WriteAllTextAsync(_unprocessedActivityCountFilePath, $"{count}")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Error while recording pending notification.{0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the count the previous session left and raises UnprocessedActivityEventsDetected
        /// for a positive value, then resets the file to 0. The event is invoked directly, not
        /// through the dispatcher, on whichever thread resumes after the file read. Empty,
        /// unparseable or non-positive text raises nothing.
        /// </summary>
        private async Task ReportUnprocessedActivityEvents()
        {
            if (!TrackPendingNotifications || !File.Exists(_unprocessedActivityCountFilePath))
            {
                return;
            }

            try
            {
                string countText = await File.ReadAllTextAsync(_unprocessedActivityCountFilePath).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(countText) && int.TryParse(countText, out int count) && count > 0)
                {
                    UnprocessedActivityEventsDetected?.Invoke(count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Error while reporting pending activity event.{0}",ex.Message);
            }

            // Runs even after a read error, so an unreadable file is overwritten with 0.
            await RecordPendingNotification().ConfigureAwait(false);
        }

        /// <summary>
        /// Reconfigures the log level of the processes.
        /// </summary>
        /// <param name="isAgent">Specifies whether the configuration is to be update for agent or service.</param>
        private async Task SetLogLevel(bool isAgent = true)
        {
            // A failure is reported only by the logging inside SendSafeRequestAsync; a success is
            // logged with the target's name.
            var result = isAgent ? await SetAgentLogConfigAsync(_logLevel) : await SetServiceLogConfigAsync(_logLevel);

            if (result.IsSuccess)
            {
                string target = isAgent ? "Agent" : "Service";
                _logger.LogInformation("{Target} log level is set to {logLevel}", target, _logLevel);
            }
        }

        /// <summary>
        /// Executes a function that invokes a method on the gRPC client.
        /// </summary>
        /// <param name="func">A function that invokes a method on the gRPC client.</param>
        /// <param name="caller">The caller method.</param>
        /// <param name="maxRetries">Indicates the number of retries to be made.</param>
        /// <param name="retryDelay">Indicates the delay between each retry.</param>
        private async Task<ActionResult<T>> SendSafeRequestAsync<T>(Func<Task<T>> func,
            [CallerMemberName] string caller = "", int maxRetries = 2,
            TimeSpan? retryDelay = null)
        {
            retryDelay ??= TimeSpan.FromSeconds(1);

            // caller is the public method's name from CallerMemberName, so overloads sharing a
            // name share one allowed-state list. A null list skips the check; otherwise a status
            // outside the list fails at once without touching the client or telemetry.
            AgentServiceStatus[] validStates = GetValue(caller);

            if (validStates != null && !validStates.Contains(_lastAgentStatus))
            {
                return ActionResult<T>.Failure($"[{caller}] gRPC request failed.",
                    new InvalidOperationException(
                        $"Agent is not in valid state to perform this operation; Agent state = {_lastAgentStatus};"));
            }

            Exception lastException = null;
            var attempt = 1;

            // maxRetries counts total attempts: with the default 2, a first failure waits
            // retryDelay and tries again, and a second failure ends the loop with no wait after
            // it. A value of 0 skips the loop and returns a failure with a null exception.
            while (attempt <= maxRetries)
            {
                try
                {
                    var result = await func.Invoke();
                    // Any success clears the suppression set, so a failure that recurs after a
                    // recovery is reported again.
                    ResetCaptureSuppression();
                    return ActionResult<T>.Success(result);
                }
                catch (RpcException ex) when (ex.InnerException is OperationCanceledException)
                {
                    _logger.LogInformation("Execution was cancelled [{Caller}].", caller);
                    break;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger.LogError(ex, "[{Caller}] Error occurred on attempt {Attempt}", caller, attempt);

                    if (attempt < maxRetries)
                    {
                        await Task.Delay(retryDelay.Value);
                    }
                }

                attempt++;
            }

            var message = $"[{caller}] Operation failed after {maxRetries} attempts.";
            if (lastException != null)
            {
                CaptureGrpcRequestFailure(lastException, caller, maxRetries);
            }

            // RpcException failures are wrapped in GrpcException; any other exception is returned
            // as thrown.
            var rpcEx = lastException as RpcException;
            return rpcEx != null
                ? ActionResult<T>.Failure(message, new GrpcException(rpcEx))
                : ActionResult<T>.Failure(message, lastException);
        }

        /// <summary>
        /// Sends at most one report per caller and root-cause pair until a success clears the set;
        /// tags add the agent state at the time of failure and fields the attempt count.
        /// </summary>
        private void CaptureGrpcRequestFailure(Exception ex, string caller, int attempts)
        {
            if (ex == null)
                return;

            var rootCauseKey = ResolveRootCauseTypeName(ex);

            // The caller name + root cause form the suppression key, so reporting grpc_request:StopUpdateAsync:
            // InvalidOperationException (e.g.) still leaves a later grpc_request:GetAgentStatusAsync:
            // SocketException in scope for capture.
            if (!TryMarkCaptured($"grpc:{caller}:{rootCauseKey}"))
                return;

            var tags = new[]
            {
                new KeyValuePair<string, string>("module", "threat_protection"),
                new KeyValuePair<string, string>("Action", "grpc_request"),
                new KeyValuePair<string, string>("agent_state", _lastAgentStatus.ToString()),
                new KeyValuePair<string, string>("error_type", rootCauseKey)
            };

            var fields = new[]
            {
                new KeyValuePair<string, object>("caller", caller ?? string.Empty),
                new KeyValuePair<string, object>("attempt", attempts)
            };

            _telemetryService.RecordException(ex, tags, fields);
        }

        private static string ResolveRootCauseTypeName(Exception ex)
        {
            // gRPC's exception dispatcher populates Status.DebugException with the original managed
            // exception (e.g. OperationCanceledException from CancellationToken firing inside the
            // call) even when Status.Code reports Cancelled. Unwrap RpcException first so the
            // original cause is reported.
            Exception root = ex is RpcException rpcEx && rpcEx.Status.DebugException != null
                ? rpcEx.Status.DebugException
                : ex;

            // Walks to the innermost exception. Example: a DebugException of HttpRequestException
            // wrapping SocketException yields SocketException; an RpcException with neither a
            // debug nor an inner exception yields RpcException.
            while (root.InnerException != null)
                root = root.InnerException;

            return root.GetType().Name;
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, which suppresses the report.
        /// </summary>
        private bool TryMarkCaptured(string key)
        {
            lock (_captureSuppressionLock)
            {
                return _capturedFailureKeys.Add(key);
            }
        }

        private void ResetCaptureSuppression()
        {
            lock (_captureSuppressionLock)
            {
                if (_capturedFailureKeys.Count > 0)
                    _capturedFailureKeys.Clear();
            }
        }

        /// <summary>
        /// Validates the given response.
        /// </summary>
        /// <param name="response">The response to be validated.</param>
        /// <returns></returns>
        private ActionResult Validate(ActionResult<Response> response)
        {
            // Three outcomes: a transport failure is returned as is; missing Data or any code
            // other than Success becomes a generic Unexpected error; a Success code that still
            // carries error text fails with that text. Example: code Success with Error set fails
            // with that message, code Success without an error succeeds.
            if (!response.IsSuccess)
            {
                _logger.LogWarning(response?.Exception?.Message);
                return response;
            }

            if (response?.Data == null || response.Data.Response_ != ResponseCodes.Success)
            {
                return ActionResult.Failure("Unexpected error", new Exception());
            }

            // Operation did not succeed.
            if (response.Data.HasError)
            {
                _logger.LogError(response.Data.Error);
                return ActionResult.Failure(response.Data.Error,
                    new Exception($"Response code : {response.Data.Response_}"));
            }

            return ActionResult.Success();
        }

        private void LogDebug(Func<string> messageFunc, [CallerMemberName] string caller = "")
        {
            if (messageFunc == null)
                return;

            // The delegate runs only when Debug is enabled, so callers' string interpolation costs
            // nothing otherwise; the caller's name prefixes the text.
            if (_logger?.IsEnabled(LogLevel.Debug) ?? false)
            {
                _logger?.LogDebug(caller + " - " + messageFunc());
            }
        }

        /// <summary>
        /// Connection failures from both clients are only logged here.
        /// </summary>
        private void HandleConnectionFailure(object sender, Exception ex)
        {
            _logger?.LogError(ex, $"Connection failed");
        }

        private void LoadDebugSettings(IConfiguration config)
        {
            // No-op: debug settings are not currently configured here.
        }

        #region Pending notification tracking
        /// <summary>
        /// Incremented by the stream reader after each channel write and decremented by the channel
        /// reader after each handled activity, both through Interlocked.
        /// </summary>
        private int _pendingNotificationCount;
        /// <summary>
        /// Set by ProcessNotificationStream while it reads the agent stream, and read by
        /// PollAgentStatusUntilStreamStartsAsync as its stop signal.
        /// </summary>
        private bool _processingNotification;
        /// <summary>
        /// Combined with the cache directory in Start.
        /// </summary>
        private const string UnprocessedActivityFilename = "UnprocessedActivityCount.dat";
        #endregion

        /// <summary>
        /// Stops all monitoring and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) starts Stop, which is async void, so this returns before the cleanup
            // delay has passed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Supplies the value the base stores for each RequiredStateAttribute, read back by
        /// SendSafeRequestAsync through GetValue.
        /// </summary>
        protected override AgentServiceStatus[] ComputeValueFromAttribute(RequiredStateAttribute attribute)
        {
            return attribute.AllowedStates;
        }

        /// <summary>
        /// The body runs once: _disposed is set after the first call, and Stop is called only on
        /// the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Stop();
            }

            _disposed = true;
        }

        private bool _disposed =false;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly Dispatcher _dispatcher;
        private readonly ProcessMonitorService _processMonitorService;
        private readonly ITelemetryService _telemetryService;
        private string _unprocessedActivityCountFilePath;

        private readonly IAgent _agent;
        private readonly IService _service;

        /// <summary>
        /// Every event here except UnprocessedActivityEventsDetected is raised on the UI dispatcher
        /// through SafeDispatcherInvokeEvent, so handlers run on the UI thread while the raising
        /// thread waits.
        /// </summary>
        public event Action<StatusInfo> AgentStatusChanged;
        public event Action<bool> SystemScanFeatureStatusChanged;
        /// <summary>
        /// Arguments are the previous status, then the current one.
        /// </summary>
        public event Action<AgentServiceStatus, AgentServiceStatus> ServiceStatusChanged;
        public event Action<IActivity> NotificationReceived;
        public event Action<WebMalware> WebMalwareDetected;
        public event Action<FileBlockedDownload> FileDownloadBlocked;
        public event Action<FileMalware> FileMalwareDetected;
        public event Action<NetworkAttack> NetworkAttackDetected;
        public event Action<Adware> AdwareDetected;
        public event Action<FileQuarantine> FileQuarantined;
        public event Action<AtcDetection> AtcDetected;
        public event Action<Exploit> ExploitDetected;
        public event Action<Ransomware> RansomwareDetected;
        /// <summary>
        /// Overall results come first, today's second.
        /// </summary>
        public event Action<ScanResult[], ScanResult[]> ScanReportReceived;
        public event Action<ProtectionBlockedCounts> ProtectionBlockedCountsReceived;
        public event Action<DefinitionStatus> DefinitionStatusReceived;
        public event Action<QuarantineCleared> QuarantineClearDetected;
        public event Action<HistoryCleared> HistoryClearDetected;
        public event Action<UrlScanError> UrlScanErrorReceived;
        public event Action<AntivirusDetectionReport> AntivirusDetectionReportReceived;
        /// <summary>
        /// Raised directly from ReportUnprocessedActivityEvents, off the dispatcher, with the
        /// positive count the previous session left.
        /// </summary>
        public event Action<int> UnprocessedActivityEventsDetected;
        /// <summary>
        /// Receives progress ticks that survive throttling, every terminal report, and the
        /// synthetic Failed report from FailInProgressScanOnAgentDown.
        /// </summary>
        public event Action<ScanActivity> ScanActivityReceived;
        public event Action<ErrorActivity> ErrorActivityReceived;
    }
}
