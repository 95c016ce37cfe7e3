/*
 * Tracks the threat-definition status, runs a manual update command, and decides whether to show
 * an antivirus-conflict banner. Status reports arrive through DefinitionStatusReceived.
 * OnDefinitionUpdateStatusChanged drops stale idle reports while an update is running, records
 * telemetry for status transitions, and then publishes the status. The update command sets a
 * manual-update flag that telemetry uses to label and gate its events. The banner combines a
 * background query for installed antivirus products with the real-time protection settings and is
 * recomputed whenever any of those settings changes.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tpservices;
using UILib.Extensions;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

public class ThreatProtectionDefinitionStatusViewModel : BindableProperty
{
    private readonly ThreatProtectionService _threatProtection;
    private readonly ILogger _logger;
    private readonly IDialogService _dialogService;
    private readonly ITelemetryService _telemetryService;
    private readonly AntiVirusConflictChecker _antivirusConflictChecker;
    private readonly AppSettingsManager _settingsManager;
    private readonly IReadOnlyList<ThreatProtectionSetting> _realTimeSettings;
    /// <summary>
    /// Stays false until the background query completes with a non-empty result. Until then, the
    /// banner stays hidden and the alongside-antivirus flag is never set.
    /// </summary>
    private bool _hasThirdPartyAntivirus;

    public string AvConflictBannerMessageKey { get => Get<string>(defaultValue: null); private set => Set(value); }
    public bool HasAntivirusConflict { get => Get(defaultValue: false); private set => Set(value); }
    public DefinitionStatus DefinitionStatus { get => Get<DefinitionStatus>(); set => Set(value); }
    public DelegateCommand AvConflictLearnMoreCommand => _avConflictLearnMoreCommand ??= new DelegateCommand(() =>
        ProcessUtils.LaunchUrl(Strings.AvConflictLearnMoreUrl));

    private DelegateCommand _updateThreatDefinitionCommand;
    private DelegateCommand _avConflictLearnMoreCommand;

    /// <summary>
    /// The command can run only while the current status is outdated. ObservesProperty re-evaluates
    /// that guard when the DefinitionStatus property is replaced, not when a field on the existing
    /// object changes.
    /// </summary>
    public DelegateCommand UpdateThreatDefinitionCommand => _updateThreatDefinitionCommand ??= new DelegateCommand(async () =>
    {
        _isManualUpdateInProgress = true;
        // Marking the current status as running updates the UI at once, and it also makes
        // OnDefinitionUpdateStatusChanged ignore idle reports until a non-idle one arrives.
        DefinitionStatus.Status = ThreatDefUpdateStatus.UpdateRunning;
        try
        {
            var result = await _threatProtection.StartUpdateAsync();
            // On success the displayed status is left for later status reports to replace.
            if (result.IsSuccess)
            {
                _isManualUpdateInProgress = false;
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to update threat definition.");
        }

        // Reached on a failed result or on an exception. The status is marked failed locally
        // before the error dialog opens.
        DefinitionStatus.Status = ThreatDefUpdateStatus.UpdateFailed;
        _isManualUpdateInProgress = false;

        var buttons = new List<DialogAction>
        {
            DialogActionHelper.CreateButton(Strings.Cancel, ButtonResult.Cancel, ResourceHelper.CancelButton, null, null, null, true),
            DialogActionHelper.CreateButton(Strings.ContactSupport, ButtonResult.OK, ResourceHelper.GetStyle("SecondaryButton"), null, null, true, null)
        };

        // Only the Contact support button opens the support page; Cancel just closes the dialog.
        _dialogService.ShowDialog(Strings.ThreatInformationUpdateErrorTitle, Strings.ThreatInformationUpdateErrorMessage, false, buttons, action =>
        {
            if (action.Result == ButtonResult.OK)
                ProcessUtils.LaunchUrl(Strings.SupportCenterURL);
        });
    }, () => DefinitionStatus?.IsOutdated == true).ObservesProperty(() => DefinitionStatus);

    public ThreatProtectionDefinitionStatusViewModel(ThreatProtectionService threatProtection,
        AntiVirusConflictChecker antivirusConflictChecker, WebProtectionService webProtectionService,
        AppSettingsManager settingsManager,
        ILoggerProvider loggerProvider, IDialogService dialogService, ITelemetryService telemetryService)
    {
        Guard.Requires.NotNull(threatProtection);
        Guard.Requires.NotNull(antivirusConflictChecker);
        Guard.Requires.NotNull(webProtectionService);
        Guard.Requires.NotNull(settingsManager);
        Guard.Requires.NotNull(loggerProvider);
        Guard.Requires.NotNull(dialogService);
        Guard.Requires.NotNull(telemetryService);

        _logger = loggerProvider.CreateLogger("ThreatProtectionTabViewModel");
        _dialogService = dialogService;
        _threatProtection = threatProtection;
        _telemetryService = telemetryService;
        _antivirusConflictChecker = antivirusConflictChecker;
        _settingsManager = settingsManager;

        _threatProtection.DefinitionStatusReceived += OnDefinitionUpdateStatusChanged;

        _realTimeSettings = webProtectionService.RealTimeProtectionSettings;
        // Any property change on any real-time setting triggers a recompute, not only changes to
        // IsEnabled.
        foreach (var setting in _realTimeSettings)
            setting.PropertyChanged += (_, _) => UpdateAntivirusConflict();
        UpdateAntivirusConflict();

        // Run the antivirus check in the background so the dashboard loads regardless;
        // the conflict banner shows up once detection completes.
        UILib.Extensions.TaskExtensions.FireAndForgetSafeAsync(
            EvaluateAntivirusConflictAsync(CancellationToken.None),
            ex => _logger.LogWarning(ex, "Failed to query the installed antivirus products; leaving the antivirus conflict banner hidden."));
    }

    private async Task EvaluateAntivirusConflictAsync(CancellationToken cancellationToken)
    {
        // The token passed in is CancellationToken.None, so the wait never cancels. Exceptions
        // surface in the fire-and-forget handler, which leaves _hasThirdPartyAntivirus false.
        var installedAntivirus = await _antivirusConflictChecker.GetInstalledAntivirusAsync().WaitAsync(cancellationToken);
        _hasThirdPartyAntivirus = installedAntivirus.Length > 0;
        UpdateAntivirusConflict();
    }

    private void UpdateAntivirusConflict()
    {
        var isRealTimeProtectionActive = _realTimeSettings.Any(setting => setting.IsEnabled);
        var settings = _settingsManager.Settings.ThreatProtection;
        // Example: an antivirus is found, one real-time setting is enabled, and the flag is still
        // false. The flag is then set and saved once, and later calls skip this block because the
        // flag stays true.
        if (_hasThirdPartyAntivirus && isRealTimeProtectionActive && !settings.HasEnabledProtectionAlongsideAntivirus)
        {
            // Once real-time protection has been run alongside a competing AV (despite the warning), we know we can coexist - switch to the neutral copy and stop nagging.
            settings.HasEnabledProtectionAlongsideAntivirus = true;
            _settingsManager.Save();
            _logger.LogInformation("Real-time protection enabled alongside a third-party antivirus; the conflict banner will use the neutral copy from now on.");
        }
        AvConflictBannerMessageKey = settings.HasEnabledProtectionAlongsideAntivirus ? "AvConflictBannerMessage" : "AvConflictBannerDisabledMessage";
        // The banner shows only while an antivirus is found and every real-time setting is off.
        // Its message key depends on whether protection has ever run alongside that antivirus.
        HasAntivirusConflict = _hasThirdPartyAntivirus && !isRealTimeProtectionActive;
    }

    private bool _isManualUpdateInProgress;
    private ThreatDefUpdateStatus? _previousStatus;

    private void OnDefinitionUpdateStatusChanged(DefinitionStatus status)
    {
        // while we're downloading an update, the driver can still report the old status, so reporting it would make it flicker, so we should prevent this continuously reporting until ongoing update gets complete/failed.
        if (DefinitionStatus != null && DefinitionStatus.Status == ThreatDefUpdateStatus.UpdateRunning && status.Status == ThreatDefUpdateStatus.UpdateIdle)
            return;

        // Telemetry runs before the assignment, so it compares the new report against
        // _previousStatus. Idle reports dropped above never reach it and never update
        // _previousStatus.
        TrackDefinitionUpdateProgress(status);
        DefinitionStatus = status;
    }

    private void TrackDefinitionUpdateProgress(DefinitionStatus status)
    {
        var currentStatus = status.Status;
        var method = _isManualUpdateInProgress ? "Manual" : "Automatic";

        // Definition update started (Busy)
        if (currentStatus == ThreatDefUpdateStatus.UpdateRunning && _previousStatus != ThreatDefUpdateStatus.UpdateRunning && _isManualUpdateInProgress)
        {
            // A start is recorded only on entry into running during a manual update, so automatic
            // starts are not sent.
            _telemetryService.RecordEvent($"Threat Protection Definition Update: {method} started",
                new Dictionary<string, string> { { "module", "threat_protection" } }, telemetryLevel: TelemetryLevel.Info);
        }

        // Definition update succeeded (Successful)
        if (currentStatus == ThreatDefUpdateStatus.UpdateSuccess && _previousStatus == ThreatDefUpdateStatus.UpdateRunning && _isManualUpdateInProgress)
        {
            // Success is recorded only as a direct running-to-success transition while the manual
            // flag is set, and the flag is then cleared.
            _telemetryService.RecordEvent($"Threat Protection Definition Update: {method} succeeded",
                new Dictionary<string, string> { { "module", "threat_protection" } }, telemetryLevel: TelemetryLevel.Info);
            _isManualUpdateInProgress = false;
        }

        // Definition update failed (Error)
        if (currentStatus == ThreatDefUpdateStatus.UpdateFailed && _previousStatus != ThreatDefUpdateStatus.UpdateFailed)
        {
            // Failure is recorded for both manual and automatic updates, once per entry into the
            // failed state, at warning level.
            _telemetryService.RecordEvent($"Threat Protection Definition Update: {method} failed",
                new Dictionary<string, string> { { "module", "threat_protection" } }, telemetryLevel: TelemetryLevel.Warning);
            if (_isManualUpdateInProgress)
                _isManualUpdateInProgress = false;
        }

        // Updated from every accepted report, including idle ones, so a later failure after an
        // idle report counts as a new transition.
        _previousStatus = status.Status;
    }
}
