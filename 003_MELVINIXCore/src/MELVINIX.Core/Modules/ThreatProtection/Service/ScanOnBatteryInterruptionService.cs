using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Forms;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Enums;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Tpservices;
using UILib.Utils;
using ScanType = MELVINIX.ThreatProtection.Enums.ScanType;

namespace MELVINIX.Core.Modules.ThreatProtection.Service
{
    /// <summary>
    /// Stops the scheduled scans that are running when the device switches to battery, unless the user allows scans on battery.
    /// </summary>
    public class ScanOnBatteryInterruptionService : IDisposable
    {
        private readonly ThreatProtectionService _threatProtectionService;
        private readonly WebProtectionService _webProtectionService;
        private readonly ThreatProtectionNotificationService _notificationService;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, ScanKind> _runningScheduledScans = new(StringComparer.OrdinalIgnoreCase);
        private bool _isStarted;

        public ScanOnBatteryInterruptionService(ThreatProtectionService threatProtectionService,
            WebProtectionService webProtectionService,
            ThreatProtectionNotificationService notificationService,
            ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
            Guard.Requires.NotNull(notificationService, nameof(notificationService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _threatProtectionService = threatProtectionService;
            _webProtectionService = webProtectionService;
            _notificationService = notificationService;
            _logger = loggerProvider.CreateLogger(nameof(ScanOnBatteryInterruptionService));
        }

        public void Start()
        {
            if (_isStarted)
            {
                return;
            }

            _isStarted = true;
            _threatProtectionService.ScanActivityReceived += OnScanActivityReceived;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _logger.LogInformation("Watching the power line for scheduled scans.");
        }

        public void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _isStarted = false;
            _threatProtectionService.ScanActivityReceived -= OnScanActivityReceived;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _runningScheduledScans.Clear();
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnScanActivityReceived(ScanActivity activity)
        {
            if (activity == null || activity.Type != ScanType.Scheduled || string.IsNullOrEmpty(activity.ScanId))
            {
                return;
            }

            if (activity.Status == ScanStatus.InProgress)
            {
                _runningScheduledScans[activity.ScanId] = activity.Kind;
            }
            else
            {
                _runningScheduledScans.TryRemove(activity.ScanId, out _);
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.StatusChange || SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline)
            {
                return;
            }

            _ = StopScheduledScansAsync();
        }

        private async Task StopScheduledScansAsync()
        {
            try
            {
                if (_runningScheduledScans.IsEmpty || _webProtectionService.IsEnabled(ThreatProtectionSettingsType.ScanOverBattery))
                {
                    return;
                }

                bool anyStopped = false;
                foreach (string scanId in _runningScheduledScans.Keys)
                {
                    var result = await _threatProtectionService.ScanStopAsync(new ScanId { Id = scanId }).ConfigureAwait(false);
                    if (result.IsSuccess)
                    {
                        _runningScheduledScans.TryRemove(scanId, out _);
                        anyStopped = true;
                        _logger.LogInformation("Stopped scheduled scan {ScanId}: the device runs on battery.", scanId);
                    }
                    else
                    {
                        _logger.LogWarning("Could not stop scheduled scan {ScanId} on battery: {Error}", scanId, result.ErrorMessage);
                    }
                }

                if (anyStopped)
                {
                    _notificationService.ShowScanCancelledOnBattery();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop the scheduled scans on battery.");
            }
        }
    }
}
