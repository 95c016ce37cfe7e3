/*
 * Turns asynchronous status reports into what the threat-protection screen shows. Those reports
 * are agent and service status, managed-product install and update progress, definition-update
 * progress, license-sync timeouts, failed agent-update retries and Prism aggregator events. The
 * handlers share status snapshots, three initializing flags and pending-timer tokens under
 * _stateLock, and turn them into UiState, overlay text and progress, and Navigator calls to the
 * tabs or an error screen. An outage is not reported at once: a 30-second grace timer or a
 * 120-second agent-inactivity monitor runs first. _navigationDecided lets the grace-timer,
 * uninstall and pending-reboot paths each claim navigation once until it is reset, and a
 * reboot-required error suppresses tab navigations until a new install or update starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Installation;
using MELVINIX.Core.Enums;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Orchestrator.Core.Events;
using MELVINIX.Orchestrator.Core.Models;
using MELVINIX.Orchestrator.Core.Services;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using CyviNor.Enums;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using Tpservices;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
    /// <summary>
    /// View model for the threat-protection view; its bindable properties are backed by the Get/Set
    /// helpers of BindableProperty.
    /// </summary>
    public class ThreatProtectionViewModel : BindableProperty
    {
        private const string ProtectionImageKey = "Protection";
        private const string ThreatImageKey = "Threat";
        private const string AutomaticScanningImageKey = "AutomaticScanning";
        private const string DownloadWebProtectionImageKey = "DownloadWebProtection";
        private const int MaxProgressValue = 100;
        /// <summary>
        /// With AgentInactiveCheckInterval at 2 seconds, the inactivity monitor in
        /// StartMonitorAgent waits 120 / 2 = 60 ticks before deciding the agent has stopped.
        /// </summary>
        private const int MaxAgentInactiveSeconds = 120;
        static readonly TimeSpan AgentInactiveCheckInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Grace period used by DelayAndShowStoppedAsync: an agent or service that stays down for
        /// these 30 seconds leads to the stopped or not-installed error screen.
        /// </summary>
        static readonly TimeSpan ServiceStoppedDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Aliases for the codes handed to Navigator.NavigateToError; LicenseInvalidErrorCode and
        /// ServiceNotInstalledErrorCode are agent-service error codes, the other three are
        /// installer exit codes.
        /// </summary>
        private const InstallerExitCode ServiceStoppedExitCode = InstallerExitCode.ServiceStopped;
        private const InstallerExitCode AgentNotReadyExitCode = InstallerExitCode.InitializationError;
        private const InstallerExitCode ServiceMarkedForDeletionExitCode = InstallerExitCode.RebootRequiredServiceMarkedForDeletion;
        private const AgentServiceErrorCodes LicenseInvalidErrorCode = AgentServiceErrorCodes.LicenseValidationFailed;
        private const AgentServiceErrorCodes ServiceNotInstalledErrorCode = AgentServiceErrorCodes.AgentServiceNotRunning;
        /// <summary>
        /// Appended by name to the managed-products registry path in HandleServiceUninstalled to
        /// locate the registry folder that is deleted.
        /// </summary>
        private const ProductAccess ServiceProductAccess = ProductAccess.WebProtection;

        #region Fields

        private readonly ThreatProtectionService _threatProtectionService;
        private readonly WebProtectionService _webProtectionService;
        private readonly IManagedProductStatusService _managedProductStatusService;
        private readonly IDialogService _dialogs;
        private readonly ILogger _logger;
        private readonly ThreatProtectionNotificationService _notificationService;
        private readonly IEventAggregator _aggregator;
        private readonly LicenseSyncService _licenseSyncService;
        private readonly ThreatProtectionCompatibilityService _compatibilityService;
        /// <summary>
        /// Delays the screen updates from OnAgentStatusChanged by _statusDebounceDelayMs on the
        /// dispatcher at Normal priority.
        /// </summary>
        private readonly DebounceDispatcher _statusDebouncer = new(DispatcherPriority.Normal, null);
        /// <summary>
        /// One second expressed in milliseconds (1000), as the int the debouncer takes.
        /// </summary>
        private readonly int _statusDebounceDelayMs = (int)(TimeSpan.FromSeconds(1).TotalMilliseconds);

        /// <summary>
        /// Three separate causes of initializing: managed-product preparing or downloading, agent
        /// start and service start. IsInitializing is true while any of them is set.
        /// </summary>
        private bool _isManagedProductInitializing;
        private bool _isAgentInitializing;
        private bool _isServiceInitializing;
        /// <summary>
        /// Keeps StartMonitorAgent from starting a second monitor; it is set when a monitor starts
        /// and cleared only in the monitor task's finally block.
        /// </summary>
        private bool _isMonitoringAgent;

        /// <summary>
        /// Guards the status snapshots, the initializing flags, the reboot marker and the
        /// pending-timer token fields. These are shared by event handlers, background tasks and the
        /// display thread.
        /// </summary>
        private readonly object _stateLock = new();

        /// <summary>
        /// Latest agent and service statuses. Each handler compares against the other's snapshot;
        /// for example, the agent monitor starts when the service is up and the agent is Unknown or
        /// NotRunning.
        /// </summary>
        private AgentServiceStatus _currentAgentStatus;
        private AgentServiceStatus _currentServiceStatus;
        /// <summary>
        /// Pending grace timers for a service outage and an agent outage, null when none is armed.
        /// HandleInterruption replaces them and the Cancel methods clear them.
        /// DelayAndShowStoppedAsync compares against them by reference to tell whether its own
        /// timer has been superseded.
        /// </summary>
        private CancellationTokenSource _serviceStoppedCancellationToken;
        private CancellationTokenSource _agentStoppedCancellationToken;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked. The grace timer, uninstall
        /// handling and the pending-reboot branch each flip it from 0 to 1 before navigating, and
        /// give up if it is already 1. ResetNavigationDecision returns it to 0 when a service
        /// start, an outage or an uninstall begins a new round.
        /// </summary>
        private int _navigationDecided;
        /// <summary>
        /// Cancels the agent-inactivity task started by StartMonitorAgent; it is replaced on each
        /// start and disposed by StopMonitorAgent.
        /// </summary>
        private CancellationTokenSource _agentMonitorCts;

        #endregion Fields

        /// <summary>
        /// Fixed list of four feature cards, created once per view-model instance. Each card is
        /// built from an image resource looked up by key, the names of two string resources and a
        /// resolved header string.
        /// </summary>
        public IReadOnlyList<InformationCard> InformationCards { get; } =
            new List<InformationCard>
            {
                new(
                    ResourceHelper.GetApplicationResource<System.Windows.Media.ImageSource>(ThreatImageKey),
                    nameof(MELVINIX.Assets.Strings.DeviceScanning), nameof(MELVINIX.Assets.Strings.DeviceScanningDescription),
                    MELVINIX.Assets.Strings.DeviceScanning),

                new(
                    ResourceHelper.GetApplicationResource<System.Windows.Media.ImageSource>(ProtectionImageKey),
                    nameof(MELVINIX.Assets.Strings.RealTimeProtectionSectionHeader),
                    nameof(MELVINIX.Assets.Strings.BlockDangerousWebsite),
                    MELVINIX.Assets.Strings.RealTimeProtectionSectionHeader),

                new(
                    ResourceHelper.GetApplicationResource<System.Windows.Media.ImageSource>(AutomaticScanningImageKey),
                    nameof(MELVINIX.Assets.Strings.AutomaticFileScanning),
                    nameof(MELVINIX.Assets.Strings.AutomaticFileScanningDescription),
                    MELVINIX.Assets.Strings.AutomaticFileScanning),

                new(
                    ResourceHelper.GetApplicationResource<System.Windows.Media.ImageSource>(DownloadWebProtectionImageKey),
                    nameof(MELVINIX.Assets.Strings.DownloadWebProtection),
                    nameof(MELVINIX.Assets.Strings.DownloadWebProtectionDescription),
                    MELVINIX.Assets.Strings.DownloadWebProtection)
            };

        #region Constructor

        /// <summary>
        /// Stores the injected collaborators and wires the status handlers to their services. It
        /// then shows the tabs and subscribes to three aggregator events, all delivered on the UI
        /// thread.
        /// </summary>
        public ThreatProtectionViewModel(ThreatProtectionService threatProtectionService,
            WebProtectionService webProtectionService,
            IManagedProductStatusService managedProductStatusService,
            IDialogService dialogs,
            ILoggerProvider loggerProvider,
            ThreatProtectionNavigator threatProtectionNavigator,
            ThreatProtectionNotificationService threatProtectionNotificationService,
            IEventAggregator aggregator,
            LicenseSyncService licenseSyncService,
            ThreatProtectionCompatibilityService compatibilityService)
        {
            Guard.Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
            Guard.Requires.NotNull(managedProductStatusService, nameof(managedProductStatusService));
            Guard.Requires.NotNull(dialogs, nameof(dialogs));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(threatProtectionNavigator, nameof(threatProtectionNavigator));
            Guard.Requires.NotNull(threatProtectionNotificationService, nameof(threatProtectionNotificationService));
            Guard.Requires.NotNull(licenseSyncService, nameof(licenseSyncService));
            Guard.Requires.NotNull(compatibilityService, nameof(compatibilityService));

            _threatProtectionService = threatProtectionService;
            _webProtectionService = webProtectionService;
            _managedProductStatusService = managedProductStatusService;
            _dialogs = dialogs;
            // The logger category is the fixed string "ThreatProtectionViewModel".
            _logger = loggerProvider.CreateLogger("ThreatProtectionViewModel");
            Navigator = threatProtectionNavigator;
            _notificationService = threatProtectionNotificationService;
            _aggregator = aggregator;
            _licenseSyncService = licenseSyncService;
            _compatibilityService = compatibilityService;

            // The status handlers wired here serialize their state changes through _stateLock,
            // because background timers and the monitor task touch the same fields.
            _threatProtectionService.AgentStatusChanged += OnAgentStatusChanged;
            _threatProtectionService.DefinitionStatusReceived += OnDefinitionStatusReceived;
            _threatProtectionService.ServiceStatusChanged += OnServiceStatusChanged;
            _managedProductStatusService.StatusChanged += OnManagedProductStatusServiceStatusChanged;
            _licenseSyncService.LicenseInvalidTimeoutReached += OnLicenseInvalidTimeoutReached;
            _compatibilityService.RetryFailed += OnAgentUpdateRetryFailed;

            // The tabs are the starting screen; the status handlers later overlay progress on them
            // or replace them with an error screen.
            Navigator.NavigateToTabs();

            // A parameterless PubSubEvent signals that configuration has loaded, and is handled on
            // the UI thread by OnConfigurationLoaded.
            _aggregator.GetEvent<PubSubEvent>().Subscribe(() => OnConfigurationLoaded(), ThreadOption.UIThread);
            // Settings events carry the changed protection flags and an operation phase; only the
            // Completed phase reaches OnSettingsUpdated, and every other phase is dropped.
            _aggregator.GetEvent<PubSubEvent<(ThreatProtectionSettingsType, OperationPhase)>>()
                .Subscribe(eventData =>
                {
                    if (eventData.Item2 == OperationPhase.Completed)
                    {
                        OnSettingsUpdated(eventData.Item1);
                    }
                }, ThreadOption.UIThread);
            // Navigation commands from elsewhere in the application, as a command string plus
            // optional arguments.
            _aggregator.GetEvent<PubSubEvent<(string Command, object[] Args)>>()
                .Subscribe(OnThreatProtectionNavigationEvent, ThreadOption.UIThread);
        }

        #endregion Constructor

        #region UI-Bound Properties

        /// <summary>
        /// Assigned once in the constructor.
        /// </summary>
        public ThreatProtectionNavigator Navigator { get; private set; }

        /// <summary>
        /// Holds the name of a string resource, not display text, for example
        /// nameof(Strings.ThreatProtectionInitializing) as written by SetProgress; ProgressTextKey
        /// works the same way.
        /// </summary>
        public string OverlayTextKey
        {
            get => Get<string>();
            private set => Set(value);
        }

        /// <summary>
        /// Determinate progress value; SetProgress writes it only when the new value differs from
        /// the current one by more than 0.1.
        /// </summary>
        public double PercentageValue
        {
            get => Get(defaultValue: 0.0);
            set => Set(value);
        }

        /// <summary>
        /// True when the overlay shows progress without a percentage; SetProgress sets it on every
        /// call.
        /// </summary>
        public bool IsIndeterminate
        {
            get => Get(defaultValue: false);
            private set => Set(value);
        }
        public string ProgressTextKey
        {
            get => Get<string>();
            private set => Set(value);
        }

        /// <summary>
        /// Overlay mode. Several handlers leave Installing and Updating in place rather than
        /// switching to Initializing, so these two modes change only when managed-product status
        /// moves on.
        /// </summary>
        public ThreatProtectionUiState UiState
        {
            get => Get(defaultValue: ThreatProtectionUiState.None);
            private set => Set(value);
        }

        /// <summary>
        /// Computed from three flags, so it raises no change notification by itself; the handlers
        /// call RaisePropertyChanged(nameof(IsInitializing)) after changing the flags.
        /// </summary>
        public bool IsInitializing => _isAgentInitializing || _isManagedProductInitializing || _isServiceInitializing;

        #endregion UI-Bound Properties

        /// <summary>
        /// Dispatches on the exact, case-sensitive command name, because a C# string switch
        /// compares ordinally. "ShowTabs" may also retry the license, "RetryLicenseOnly" retries
        /// without navigating, and any other command is logged and ignored.
        /// </summary>
        private void OnThreatProtectionNavigationEvent((string Command, object[] Args) payload)
        {
            // A null Args array is logged as "<null>"; otherwise the arguments are joined with
            // commas.
            _logger.LogInformation(
                "ThreatProtectionNavigationEvent received: command={Command}, args={Args}",
                payload.Command,
                payload.Args == null ? "<null>" : string.Join(",", payload.Args));

            switch (payload.Command)
            {
                case "ShowTabs":
                    HandleShowTabsCommand(payload.Args);
                    break;
                case "RetryLicenseOnly":
                    TriggerLicenseRetry();
                    break;
                default:
                    _logger.LogWarning(
                        "Unhandled ThreatProtectionNavigationEvent command: {Command}",
                        payload.Command);
                    break;
            }
        }

        private void HandleShowTabsCommand(object[] args)
        {
            // Retries only when the first argument is exactly the string "RetryLicense". Null or
            // empty args, a non-string first argument, or "retrylicense" all skip the retry, and
            // the tabs are shown in every case.
            bool retryLicense = args is { Length: > 0 }
                                && string.Equals(args[0] as string,
                                    "RetryLicense",
                                    StringComparison.Ordinal);

            if (retryLicense)
            {
                TriggerLicenseRetry();
            }

            Navigator.NavigateToTabs();
        }

        /// <summary>
        /// Fires the immediate-retry path on <see cref="LicenseSyncService"/> only.
        /// </summary>
        private void TriggerLicenseRetry()
        {
            // Exceptions from the sync service are logged and swallowed, so a failed retry does
            // not escape the UI-thread event handler.
            try
            {
                _licenseSyncService.TriggerUpdate(isActive: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to trigger license sync update on Try Again retry.");
            }
        }
        #region Status Handlers

        /// <summary>
        /// Records the agent status, starts or stops the inactivity monitor, and passes the change
        /// through the debouncer on the display thread to SetCurrentScreenOnStatusChange. Until the
        /// agent has been Running or NoFeaturesEnabled, an Unknown -&gt; NotRunning change is
        /// treated as start-up and does not reach the screen.
        /// </summary>
        private void OnAgentStatusChanged(StatusInfo status)
        {
            _logger.LogInformation($"Initial UiState {UiState} in OnAgentStatusChanged");
            lock (_stateLock)
            {
                _currentAgentStatus = status.Current;
                _logger.LogInformation("Agent status change event received; {previous} -> {current}",
                    status.Previous,
                    status.Current);

                // The service is up but the agent is down, so the 120-second inactivity watch
                // begins. StartMonitorAgent returns at once if a monitor is already running.
                if (_currentServiceStatus == AgentServiceStatus.Running &&
                    _currentAgentStatus == AgentServiceStatus.NotRunning)
                {
                    StartMonitorAgent();
                }

                // Any status other than Unknown or NotRunning (Running, Initializing, an error and
                // so on) means the agent is reporting, so the watch is cancelled.
                if (_currentAgentStatus != AgentServiceStatus.Unknown &&
                    _currentAgentStatus != AgentServiceStatus.NotRunning)
                {
                    StopMonitorAgent();
                }

                // Once set, this stays set until a managed-product Preparing event clears it.
                if (_currentAgentStatus is AgentServiceStatus.Running or AgentServiceStatus.NoFeaturesEnabled)
                {
                    _hasSeenHealthyAgentStatus = true;
                }

                // For example, right after launch an Unknown -> NotRunning change with no healthy
                // status seen returns here and leaves the screen alone, although the monitor above
                // may already have started.
                if (!_hasSeenHealthyAgentStatus &&
                    status.Previous == AgentServiceStatus.Unknown &&
                    status.Current == AgentServiceStatus.NotRunning)
                {
                    _logger.LogInformation("Return as initial phase in Agent status");
                    return;
                }

                // The captured StatusInfo is handed to SetCurrentScreenOnStatusChange when the
                // debouncer fires.
                UIHelper.RunOnDisplayThread(() =>
                {
                    _statusDebouncer.Debounce(_statusDebounceDelayMs, _ =>
                    {
                        SetCurrentScreenOnStatusChange(status);
                    });
                });
            }
        }

        /// <summary>
        /// Maps one agent status to flags, UiState, overlay and navigation. Running and
        /// NoFeaturesEnabled request the tabs, and NotRunning arms a 30-second grace.
        /// InitializationError and LicenseInvalid go to an error screen; any other value, including
        /// a null statusInfo, is treated as an intermediate state with the initializing overlay.
        /// </summary>
        private void SetCurrentScreenOnStatusChange(StatusInfo statusInfo)
        {
            // HandleInterruption is called only after the lock is left, so this flag carries that
            // decision out of the locked block.
            bool scheduleOutageGrace = false;
            lock (_stateLock)
            {
                // Recomputed on each call: it is true only for Initializing, so a failure status
                // first clears the agent's share of IsInitializing.
                _isAgentInitializing = statusInfo?.Current == AgentServiceStatus.Initializing;

                RaisePropertyChanged(nameof(IsInitializing));

                // Any status except NotRunning ends a pending agent grace timer. For example,
                // NotRunning at t=0 followed by Running at t=10 s cancels the timer, and no
                // stopped screen appears.
                if (statusInfo?.Current != AgentServiceStatus.NotRunning)
                {
                    CancelPendingAgentStopped();
                }

                // Running clears the overlay unless an update is in progress, in which case the
                // updating overlay stays.
                if (statusInfo?.Current == AgentServiceStatus.Running &&
                    UiState != ThreatProtectionUiState.Updating)
                {
                    UiState = ThreatProtectionUiState.None;
                    _logger.LogInformation($"Setting UiState {UiState} when currentStatus is running in SetCurrentScreenOnStatusChange");
                }

                if (statusInfo?.Current is AgentServiceStatus.NotRunning or AgentServiceStatus.InitializationError or AgentServiceStatus.LicenseInvalid)
                {
                    // _isAgentInitializing was just cleared, so this checks only the service and
                    // managed-product flags. Failures are not shown while the service is starting
                    // or an install or update is preparing or downloading.
                    if (!IsInitializing)
                    {
                        _logger.LogWarning("Agent failure.");
                        if (statusInfo.Current == AgentServiceStatus.NotRunning)
                        {
                            // The agent stopped: show the initializing overlay and give it a
                            // grace period before escalating to the stopped screen.
                            _isAgentInitializing = true;
                            RaisePropertyChanged(nameof(IsInitializing));

                            // A repeated NotRunning while a timer is armed does not restart it, so
                            // the 30 seconds count from the first NotRunning.
                            if (_agentStoppedCancellationToken == null)
                            {
                                _logger.LogWarning(
                                    "Agent service not running. Showing the initializing overlay; escalating to the stopped screen in {ServiceStoppedDelay} unless the agent returns.",
                                    ServiceStoppedDelay);
                                scheduleOutageGrace = true;
                            }
                            else
                            {
                                _logger.LogInformation("Agent still not running; the grace period is already armed.");
                            }
                        }
                        else
                        {
                            _logger.LogWarning(
                                $"Agent not ready. {statusInfo?.Current} with errorcode {statusInfo.ErrorCode}");
                            // The status's own error code is used when present; otherwise the
                            // generic InitializationError exit code is used.
                            if (statusInfo.ErrorCode.HasValue)
                            {
                                Navigator.NavigateToError(statusInfo.ErrorCode.Value);
                            }
                            else
                            {
                                Navigator.NavigateToError(AgentNotReadyExitCode);
                            }
                        }
                    }
                }
                else if (statusInfo?.Current is not (AgentServiceStatus.Running or AgentServiceStatus.NoFeaturesEnabled))
                {
                    // Intermediate states: Unknown, Starting and all other values.
                    _logger.LogInformation(
                        "Setting _isAgentInitializing to true in SetCurrentScreenOnStatusChange");
                    _isAgentInitializing = true;

                    RaisePropertyChanged(nameof(IsInitializing));

                    // An Installing or Updating overlay stays as it is; any other state switches
                    // to the initializing overlay.
                    if (UiState != ThreatProtectionUiState.Installing &&
                        UiState != ThreatProtectionUiState.Updating)
                    {
                        UiState = ThreatProtectionUiState.Initializing;
                        _logger.LogInformation($"Setting UiState {UiState} in SetCurrentScreenOnStatusChange");
                        SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                            nameof(MELVINIX.Assets.Strings.GlobalEmpty));
                    }

                    // Tabs are requested for intermediate states as well, unless the
                    // reboot-required screen is active.
                    NavigateToTabsUnlessRebootPending($"agent status {statusInfo?.Current}");
                }
                else if (statusInfo.Current is AgentServiceStatus.Running or AgentServiceStatus.NoFeaturesEnabled)
                {
                    _logger.LogDebug("Current status is {currentStatus}. Navigating to threat protection view.",
                        statusInfo.Current);
                    NavigateToTabsUnlessRebootPending($"agent status {statusInfo.Current}");
                }
            }
            // Runs outside the lock; HandleInterruption takes _stateLock itself and dispatches its
            // overlay work to the display thread.
            if (scheduleOutageGrace)
            {
                HandleInterruption(isAgentOutage: true);
            }
        }


        /// <summary>
        /// Records the service status, may start the agent monitor, and classifies the transition
        /// as first installation, recovery, initializing, outage or uninstall. The results are
        /// gathered in local flags, and the slower follow-up work runs after the lock is released.
        /// </summary>
        private void OnServiceStatusChanged(AgentServiceStatus previousStatus, AgentServiceStatus currentStatus)
        {
            bool scheduleServiceOutage = false;
            bool isServiceUninstalled = false;
            bool isInstallationInProgress = false;

            lock (_stateLock)
            {
                _logger.LogInformation($"Initial UiState {UiState} in OnServiceStatusChanged");
                _logger.LogDebug("OnServiceStatusChanged _isServiceInitializing: {_isServiceInitializing}, _isAgentInitializing: {_isAgentInitializing}, _isManagedProductInitializing: {_isManagedProductInitializing}",
                    _isServiceInitializing, _isAgentInitializing, _isManagedProductInitializing);
                _logger.LogInformation("Service status change event received; {Previous} -> {Current}. IsInitializing: {IsInitializing}",
                    previousStatus, currentStatus, IsInitializing);

                _currentServiceStatus = currentStatus;

                // The service is in an active state while the agent is not yet reporting, so the
                // watch on agent inactivity starts.
                if (_currentServiceStatus != AgentServiceStatus.Unknown &&
                    _currentServiceStatus != AgentServiceStatus.NotRunning &&
                    _currentServiceStatus != AgentServiceStatus.NotInstalled &&
                    (_currentAgentStatus == AgentServiceStatus.Unknown ||
                     _currentAgentStatus == AgentServiceStatus.NotRunning))
                {
                    StartMonitorAgent();
                }

                // NotInstalled -> NotRunning is a freshly installed service before its first
                // start; the handler stops here and skips the flag reset below as well.
                if (previousStatus == AgentServiceStatus.NotInstalled &&
                    currentStatus is AgentServiceStatus.NotRunning)
                {
                    _logger.LogInformation("Initial installation phase in service status");
                    return;
                }

                // Recovery within the grace period cancels the service-stopped timer. This return
                // comes before the reset of _isServiceInitializing, so that flag keeps its current
                // value.
                if (previousStatus == AgentServiceStatus.NotRunning &&
                    currentStatus == AgentServiceStatus.Running)
                {
                    CancelPendingServiceStopped();
                    _logger.LogInformation("Service is running. StoppedCancellationToken cancelled.");
                    return;
                }

                // The service is starting: it is marked as initializing, and after the lock
                // _navigationDecided is reset so that a later outage can navigate again.
                if (currentStatus == AgentServiceStatus.Initializing)
                {
                    _isServiceInitializing = true;
                    isInstallationInProgress = true;

                    RaisePropertyChanged(nameof(IsInitializing));

                    if (UiState != ThreatProtectionUiState.Installing &&
                        UiState != ThreatProtectionUiState.Updating)
                    {
                        UiState = ThreatProtectionUiState.Initializing;
                        _logger.LogInformation($"Setting UiState {UiState} in OnServiceStatusChanged");
                        SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                            nameof(MELVINIX.Assets.Strings.GlobalEmpty));
                        _logger.LogInformation($"OnServiceStatusChanged: Setting Generic Overlay = True");
                    }

                    _logger.LogInformation("_isServiceInitializing is {_isServiceInitializing}", _isServiceInitializing);

                    return;
                }
                // Every status that reaches this point clears the service flag, so the
                // IsInitializing checks below reflect only agent and managed-product work.
                _isServiceInitializing = false;

                // The service is down with nothing initializing, which counts as an outage; while
                // anything is initializing, a NotRunning status is left alone.
                if (currentStatus == AgentServiceStatus.NotRunning && !IsInitializing)
                {
                    scheduleServiceOutage = true;
                }

                // Counts as an uninstall only when the service was known to exist. Running ->
                // NotInstalled qualifies, while Unknown -> NotInstalled at start-up and
                // NotInstalled -> NotInstalled do not.
                if (currentStatus == AgentServiceStatus.NotInstalled &&
                    previousStatus != AgentServiceStatus.NotInstalled &&
                    previousStatus != AgentServiceStatus.Unknown &&
                    !IsInitializing)
                {
                    isServiceUninstalled = true;
                }
                // The service is in an active state and the agent has not reported yet, so the
                // agent counts as initializing until it does.
                if (currentStatus != AgentServiceStatus.Unknown &&
                    currentStatus != AgentServiceStatus.NotRunning &&
                    currentStatus != AgentServiceStatus.NotInstalled &&
                    !scheduleServiceOutage &&
                    !isServiceUninstalled)
                {
                    if (_currentAgentStatus == AgentServiceStatus.Unknown ||
                        _currentAgentStatus == AgentServiceStatus.NotRunning)
                    {
                        _isAgentInitializing = true;
                    }
                }

                RaisePropertyChanged(nameof(IsInitializing));
            }

            // Done outside the lock, since ResetNavigationDecision is a single atomic exchange.
            if (isInstallationInProgress)
            {
                ResetNavigationDecision();
            }

            // At most one of these flags can be set: an outage needs NotRunning and an uninstall
            // needs NotInstalled.
            if (isServiceUninstalled)
            {
                _logger.LogWarning("Threat protection has been uninstalled.");
                HandleServiceUninstalled();
            }
            else if (scheduleServiceOutage)
            {
                _logger.LogWarning("OnServiceStatusChanged Service not running.");
                HandleInterruption(isAgentOutage: false);
            }
        }

        /// <summary>
        /// Reopens the one-shot navigation claim so that the next grace timer, uninstall or
        /// pending-reboot path can navigate.
        /// </summary>
        private void ResetNavigationDecision()
        {
            Interlocked.Exchange(ref _navigationDecided, 0);
        }

        // Set while the reboot-required error screen is shown; tab navigations are suppressed meanwhile.
        private bool _isRebootRequiredScreenActive;

        // Set once the agent has reported a healthy status (Running or ProxyStarted).
        // After that the `Unknown -> Stopped` transition is no longer suppressed.
        private bool _hasSeenHealthyAgentStatus;
        /// <summary>
        /// Every tab navigation in the handlers goes through here; only the constructor and
        /// HandleShowTabsCommand call NavigateToTabs directly. The reboot marker is read under the
        /// lock, but the navigation happens outside it.
        /// </summary>
        private void NavigateToTabsUnlessRebootPending(string reason)
        {
            lock (_stateLock)
            {
                if (_isRebootRequiredScreenActive)
                {
                    _logger.LogInformation(
                        "Keeping the reboot-required error screen; suppressed a tab navigation from {Reason}.",
                        reason);
                    return;
                }
            }

            Navigator.NavigateToTabs();
        }

        /// <summary>
        /// Starts or restarts the 30-second grace for an agent outage (true) or a service outage
        /// (false). It shows the initializing overlay, stores a fresh token as the current pending
        /// timer, cancels the superseded one, and launches DelayAndShowStoppedAsync without
        /// awaiting it.
        /// </summary>
        private void HandleInterruption(bool isAgentOutage)
        {
            // Cleared first so that the new timer can claim navigation when it expires.
            ResetNavigationDecision();
            UIHelper.RunOnDisplayThread(() =>
            {
                // The overlay and the flags are changed only when nothing else owns the overlay;
                // an Installing, Updating or already Initializing overlay is left as it is.
                if (UiState != ThreatProtectionUiState.Installing &&
                    UiState != ThreatProtectionUiState.Updating &&
                    UiState != ThreatProtectionUiState.Initializing)
                {
                    if (isAgentOutage)
                    {
                        _isAgentInitializing = true;
                    }
                    else
                    {
                        _isServiceInitializing = true;
                    }

                    RaisePropertyChanged(nameof(IsInitializing));
                    UiState = ThreatProtectionUiState.Initializing;
                    SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                        nameof(MELVINIX.Assets.Strings.GlobalEmpty));
                }
            });

            CancellationTokenSource cancellationTokenToDispose;
            // The new token is created before the lock and swapped in inside it, so
            // DelayAndShowStoppedAsync can later check by reference that it is still the current
            // timer.
            CancellationTokenSource cancellationToken = new();
            lock (_stateLock)
            {
                if (isAgentOutage)
                {
                    cancellationTokenToDispose = _agentStoppedCancellationToken;
                    _agentStoppedCancellationToken = cancellationToken;
                }
                else
                {
                    cancellationTokenToDispose = _serviceStoppedCancellationToken;
                    _serviceStoppedCancellationToken = cancellationToken;
                }
            }
            // The superseded token is cancelled but not disposed here, because its own
            // DelayAndShowStoppedAsync disposes it in its finally block. The
            // ObjectDisposedException catch covers a token that has already been disposed.
            if (cancellationTokenToDispose != null)
            {
                try
                {
                    cancellationTokenToDispose.Cancel();
                }
                catch (ObjectDisposedException) { /* intentionally ignored */ }
            }

            // Fire-and-forget; the task catches and logs its own exceptions.
            _ = DelayAndShowStoppedAsync(cancellationToken, isAgentOutage);
        }

        /// <summary>
        /// After ServiceStoppedDelay, navigates to the stopped or not-installed error, unless the
        /// timer was cancelled or superseded, or another path has already claimed navigation. It
        /// disposes its token on every exit.
        /// </summary>
        private async Task DelayAndShowStoppedAsync(CancellationTokenSource cancellationToken, bool isAgentOutage)
        {
            try
            {
                _logger.LogInformation("ServiceStoppedDelay {Source} not running {ServiceStoppedDelay}.",
                    isAgentOutage ? "Agent" : "Service",
                    ServiceStoppedDelay);
                // Cancellation during the wait throws TaskCanceledException, which is caught below
                // and ends the task quietly.
                await Task.Delay(ServiceStoppedDelay,
                    cancellationToken.Token);

                lock (_stateLock)
                {
                    // A newer HandleInterruption or a Cancel method has replaced or cleared the
                    // field if this differs; only the token still stored there may go on.
                    var current = isAgentOutage ? _agentStoppedCancellationToken : _serviceStoppedCancellationToken;
                    if (!ReferenceEquals(current, cancellationToken))
                    {
                        _logger.LogInformation("ServiceStoppedDelay ignored – obsolete cancellationToken.");
                        return;
                    }
                }

                // Catches a cancel that arrives after the delay has completed but before this
                // point.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("ServiceStoppedDelay canceled.");
                    return;
                }

                // Only proceed once, if no other code path has already navigated.
                if (Interlocked.CompareExchange(ref _navigationDecided, 1, 0) != 0)
                {
                    _logger.LogInformation("Navigation already decided.");
                    return;
                }

                // Disambiguation: present or absent service registration.
                bool serviceInstalled = await ServiceHelper.ServiceExistsAsync(MELVINIX.Assets.Strings.ThreatProtectionServiceName, cancellationToken.Token)
                    .ConfigureAwait(false);

                // The service-existence check decides the screen: a missing service gives the
                // not-installed agent-service error, a present one the service-stopped exit code.
                // Navigation is posted to the display thread because the continuation runs after
                // ConfigureAwait(false).
                UIHelper.RunOnDisplayThread(() =>
                {
                    if (!serviceInstalled)
                    {
                        _logger.LogWarning(
                            "Service is not installed on the system; navigating to ServiceNotInstalled instead of ServiceStopped.");
                        Navigator.NavigateToError(ServiceNotInstalledErrorCode);
                    }
                    else
                    {
                        _logger.LogInformation("Showing Service stopped error scrren");
                        Navigator.NavigateToError(ServiceStoppedExitCode);
                    }
                });
            }
            catch (TaskCanceledException) { /* intentionally ignored */ }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to navigate to service stopped error page.");
            }
            finally
            {
                // Only a service outage clears _isServiceInitializing here; no change notification
                // for IsInitializing follows this write.
                if (!isAgentOutage)
                {
                    _isServiceInitializing = false;
                }
                // Runs on every exit, including cancellation; CancellationTokenSource.Dispose may
                // be called more than once, for example after CancelAndDispose.
                cancellationToken.Dispose();
            }
        }

        /// <summary>
        /// Handles a service that moved from a known state to NotInstalled. It stops both grace
        /// timers and claims navigation. It then deletes the managed-product registry folder unless
        /// the service is marked for deletion, and shows the matching error.
        /// </summary>
        private void HandleServiceUninstalled()
        {
            _logger.LogInformation("HandleServiceUninstalled");
            // Resetting before claiming means this path usually wins navigation even after an
            // earlier timer has navigated; it yields only if another thread claims between the two
            // calls.
            ResetNavigationDecision();
            CancelPendingServiceStopped();
            CancelPendingAgentStopped();
            if (Interlocked.CompareExchange(ref _navigationDecided, 1, 0) != 0)
            {
                _logger.LogInformation("HandleServiceUninstalled Interlocked returned");
                return;
            }
            // Interpolating the enum uses its name, giving the managed-products path followed by
            // "\WebProtection".
            string subPath = $"{ApplicationHelper.CompleteManagedProductsRegistryPath}\\{ServiceProductAccess}";
            string serviceName;
            bool isMarkedForDeletion;
            (serviceName, isMarkedForDeletion) = TryGetServiceDeletionState(Strings.ThreatProtectionServiceName);
            // Deletion is skipped while the service is marked for deletion. When no service
            // matches, serviceName is null and isMarkedForDeletion is false, so the delete call
            // still runs.
            if (!isMarkedForDeletion)
            {
                var deleteResult = RegistryHelper.DeleteServiceRegistryFolder(subPath, serviceName);
                _logger.LogInformation($"Delete service registry result: {deleteResult}.");
            }

            // A service marked for deletion leads to the reboot-required error; otherwise the
            // not-installed error is shown.
            UIHelper.RunOnDisplayThread(() =>
            {
                if (isMarkedForDeletion)
                {
                    _logger.LogInformation(
                        "Registry is not deleted as it is Marked_For_Deletion.");
                    Navigator.NavigateToError(ServiceMarkedForDeletionExitCode);
                }
                else
                {
                    _logger.LogInformation(
                        "Navigate to error ServiceNotInstalled.");
                    Navigator.NavigateToError(ServiceNotInstalledErrorCode);
                }
            });
        }

        /// <summary>
        /// Finds the installed service whose display name matches without regard to case. Returns
        /// its key name and whether RegistryHelper reports it marked for deletion, or (null, false)
        /// for a blank name or no match.
        /// </summary>
        private (string serviceKeyName, bool isMarkedForDeletion) TryGetServiceDeletionState(
            string serviceDisplayName)
        {
            if (string.IsNullOrWhiteSpace(serviceDisplayName))
                return (null, false);

            // The using statement disposes only the matched controller, and it accepts a null
            // result.
            using var sc = ServiceController.GetServices()
                .FirstOrDefault(s => string.Equals(s.DisplayName,
                    serviceDisplayName,
                    StringComparison.OrdinalIgnoreCase));

            if (sc is null)
                return (null, false);

            // ServiceName is the service's short key name, unlike the display name used for
            // matching; the deletion check and the registry delete use it.
            string serviceName = sc.ServiceName;
            bool markedForDeletion = RegistryHelper.IsServiceMarkedForDeletion(serviceName);

            return (serviceName, markedForDeletion);
        }

        /// <summary>
        /// Detaches the pending service timer under the lock, then cancels and disposes it outside.
        /// With the field cleared, a waiting DelayAndShowStoppedAsync fails its reference check
        /// even if it wakes before the cancel lands.
        /// </summary>
        private void CancelPendingServiceStopped()
        {
            CancellationTokenSource cancellationTokenToDispose = null;
            lock (_stateLock)
            {
                if (_serviceStoppedCancellationToken != null)
                {
                    cancellationTokenToDispose = _serviceStoppedCancellationToken;
                    _serviceStoppedCancellationToken = null;
                }
            }

            CancelAndDispose(cancellationTokenToDispose);
        }

        /// <summary>
        /// Agent-outage counterpart of CancelPendingServiceStopped, with the same detach, cancel
        /// and dispose steps.
        /// </summary>
        private void CancelPendingAgentStopped()
        {
            CancellationTokenSource cancellationTokenToDispose = null;
            lock (_stateLock)
            {
                if (_agentStoppedCancellationToken != null)
                {
                    cancellationTokenToDispose = _agentStoppedCancellationToken;
                    _agentStoppedCancellationToken = null;
                }
            }

            CancelAndDispose(cancellationTokenToDispose);
        }
        /// <summary>
        /// Null does nothing. An ObjectDisposedException from Cancel is ignored, and Dispose runs
        /// either way.
        /// </summary>
        private void CancelAndDispose(CancellationTokenSource cancellationTokenToDispose)
        {
            if (cancellationTokenToDispose == null)
                return;
            try
            {
                cancellationTokenToDispose.Cancel();
            }
            catch (ObjectDisposedException) { /* intentionally ignored */ }
            finally
            {
                cancellationTokenToDispose.Dispose();
            }
        }

        /// <summary>
        /// Turns managed-product install and update progress into flags, overlay and navigation.
        /// Preparing resets the cached agent state, an AlreadyInstalled no-op returns to the tabs,
        /// and Install or Update progress sets Installing or Updating. A finished Update switches
        /// to Initializing; Failed and PendingReboot choose the tabs or an error screen.
        /// </summary>
        private void OnManagedProductStatusServiceStatusChanged(object sender, ProductStatusChangedEventArgs e)
        {
            lock (_stateLock)
            {
                _logger.LogInformation($"Initial UiState {UiState} in OnManagedProductStatusServiceStatusChanged");
                InstallationStatusType installationStatus = e.StatusInfo.Status;

                _logger.LogInformation($"ManagedProductStatus:-> installationStatus: {installationStatus} CurrentPhase {e.StatusInfo.CurrentPhase} CurrentAction {e.StatusInfo.CurrentAction}. IsInitializing {IsInitializing} \nAgent Status={_currentAgentStatus}");

                // True while preparing or downloading; any other status or phase clears it, which
                // also ends the waits on it in the definition handler and the inactivity monitor.
                _isManagedProductInitializing = installationStatus == InstallationStatusType.Preparing ||
                                                 e.StatusInfo.CurrentPhase.GetValueOrDefault() == OperationPhase.Downloading;
                // A new install or update cycle: the previous agent status and the healthy-seen
                // flag are forgotten, so the next Unknown -> NotRunning counts as start-up again,
                // and any agent grace timer is dropped.
                if (e.StatusInfo.Status == InstallationStatusType.Preparing)
                {
                    _logger.LogInformation($"Cleared agent status cache. Agent status = {_currentAgentStatus}");
                    _currentAgentStatus = AgentServiceStatus.Unknown;
                    _hasSeenHealthyAgentStatus = false;
                    CancelPendingAgentStopped();
                }
                // An Installed status with the AlreadyInstalled exit code means nothing was
                // changed.
                bool isNoOpInstallation = installationStatus == InstallationStatusType.Installed &&
                    e.StatusInfo.ExitCode == InstallerExitCode.AlreadyInstalled;

                bool isAgentFailureUntilDefined =
                   _currentAgentStatus is AgentServiceStatus.Unknown or AgentServiceStatus.NotRunning;

                // Preparing has just reset _currentAgentStatus to Unknown, and a no-op requires
                // Installed, so this condition holds for every Preparing event.
                if (installationStatus == InstallationStatusType.Preparing
                    && isAgentFailureUntilDefined
                    && !isNoOpInstallation)
                {
                    _logger.LogInformation(
                        "Setting _isAgentInitializing to true in OnManagedProductStatusServiceStatusChanged");
                    _isAgentInitializing = true;
                }
                RaisePropertyChanged(nameof(IsInitializing));
                if (isNoOpInstallation)
                {
                    _logger.LogWarning("Managed product {Action} reported {Status} with {ExitCode}: nothing was installed, so no agent restart is expected. Clearing the update overlay.",
                        e.StatusInfo.CurrentAction, installationStatus, e.StatusInfo.ExitCode);
                    UiState = ThreatProtectionUiState.None;
                    NavigateToTabsUnlessRebootPending("no-op install");
                }
                else if (e.StatusInfo.CurrentAction is RequestAction.Install or RequestAction.Update)
                {
                    // A finished update switches the overlay from update progress to the
                    // initializing overlay.
                    if (installationStatus == InstallationStatusType.Installed &&
                        e.StatusInfo.CurrentAction == RequestAction.Update)
                    {
                        _logger.LogInformation(
                            "Managed product {Action} reached {Status}; switching the overlay from update progress to initializing.",
                            e.StatusInfo.CurrentAction, installationStatus);
                        UiState = ThreatProtectionUiState.Initializing;
                        SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                            nameof(MELVINIX.Assets.Strings.GlobalEmpty));
                    }
                    else
                    {
                        // A new install/update is in progress: release the reboot-required screen.
                        if (_isRebootRequiredScreenActive)
                        {
                            _logger.LogInformation(
                                "Releasing the reboot-required screen: a new {Action} is in progress.",
                                e.StatusInfo.CurrentAction);
                            _isRebootRequiredScreenActive = false;
                        }

                        // Only Install and Update reach this branch, so exactly one of these two
                        // assignments runs.
                        if (e.StatusInfo.CurrentAction == RequestAction.Install)
                        {
                            UiState = ThreatProtectionUiState.Installing;
                            _logger.LogInformation($"Setting UiState {UiState} in OnManagedProductStatusServiceStatusChanged");
                        }
                        else if (e.StatusInfo.CurrentAction == RequestAction.Update)
                        {
                            UiState = ThreatProtectionUiState.Updating;
                            _logger.LogInformation($"Setting UiState {UiState} in OnManagedProductStatusServiceStatusChanged");
                        }

                        // Progress text changes only while the agent is Unknown or NotRunning;
                        // once the agent reports, the overlay text stays as it is.
                        if (isAgentFailureUntilDefined)
                        {
                            UpdateProgressUI(e.StatusInfo);
                        }
                        else
                        {
                            _logger.LogInformation(
                                "Agent already started({agentStatus}). Skipping ManagedProductStatus progress text update.",
                                _currentAgentStatus);
                        }
                    }
                }
                // Runs after the action branches, whichever of them applied.
                if (_isManagedProductInitializing)
                {
                    // Still in progress: normal navigation path (suppressed while the
                    // reboot-required screen is up).
                    NavigateToTabsUnlessRebootPending("managed product initializing");
                }
                if (installationStatus == InstallationStatusType.Failed)
                {
                    // A reboot is pending only when an exit code is present and
                    // InstallerExitCodes.RequiresReboot accepts it.
                    var isRebootPending = e.StatusInfo?.ExitCode.HasValue == true && InstallerExitCodes.RequiresReboot(e.StatusInfo.ExitCode.Value);
                    var isUpdate = e.StatusInfo?.CurrentAction == RequestAction.Update;

                    // A failed update that needs no reboot keeps the user on the tabs, with the
                    // agent and managed-product flags cleared. Failed installs and failures that
                    // need a reboot go to the error screen.
                    if (isUpdate && !isRebootPending)
                    {
                        _logger.LogWarning("Managed product update failure ({ExitCode}). Staying on the tabs; agent-dependent UI will be degraded.",
                            e.StatusInfo?.ExitCode);
                        _isAgentInitializing = false;
                        _isManagedProductInitializing = false;
                        UiState = ThreatProtectionUiState.None;
                        RaisePropertyChanged(nameof(IsInitializing));
                        NavigateToTabsUnlessRebootPending("failed update");
                    }
                    else
                    {
                        _logger.LogWarning("Managed product {Action} failure ({ExitCode}). Navigating to the error screen.",
                            e.StatusInfo?.CurrentAction, e.StatusInfo?.ExitCode);
                        // Records whether this is the reboot-required screen, so later tab
                        // navigations are suppressed until a new Install or Update starts.
                        _isRebootRequiredScreenActive = isRebootPending;
                        // A missing exit code or action falls back to ErrorInstallFailure and
                        // Install.
                        Navigator.NavigateToError(e.StatusInfo?.ExitCode ?? InstallerExitCode.ErrorInstallFailure, e.StatusInfo?.CurrentAction ?? RequestAction.Install);
                    }
                }

                // Claims navigation, returning if a grace timer, an uninstall or an earlier
                // PendingReboot already claimed it. Otherwise both timers are cancelled before the
                // reboot-required error is shown.
                if (installationStatus == InstallationStatusType.PendingReboot)
                {
                    if (Interlocked.CompareExchange(ref _navigationDecided, 1, 0) != 0)
                    {
                        return;
                    }
                    CancelPendingServiceStopped();
                    CancelPendingAgentStopped();
                    _logger.LogWarning($"Managed product pending reboot. {installationStatus}");
                    Navigator.NavigateToError(ServiceMarkedForDeletionExitCode);
                }
            }
        }


        /// <summary>
        /// Shows definition-update progress on the overlay. When the definitions are current but
        /// the agent is neither up nor failed, it shows the initializing overlay. The whole update
        /// is ignored while a managed product is preparing or downloading.
        /// </summary>
        private void OnDefinitionStatusReceived(DefinitionStatus definitionStatus)
        {
            lock (_stateLock)
            {
                if (_isManagedProductInitializing)
                {
                    _logger.LogDebug("Ignoring Definition status update...");
                    return;
                }

                _logger.LogInformation($"Initial UiState {UiState} in OnDefinitionStatusReceived");
                _logger.LogInformation(
                    $"DefinitionStatus {definitionStatus.Status} {definitionStatus.TotalProgress} IsOutdated {definitionStatus.IsOutdated} CurrentAgentStatus {_currentAgentStatus}.");

                UIHelper.RunOnDisplayThread(() =>
                {
                    if (definitionStatus.Status == ThreatDefUpdateStatus.UpdateRunning)
                    {
                        // Determinate progress with TotalProgress; the null progressText leaves
                        // the current ProgressTextKey in place.
                        SetProgress(false, "DownloadingThreatInformation",
                            null, definitionStatus?.TotalProgress);
                    }
                    // The lambda reads the agent status again under the lock, so it acts on the
                    // value at the time it runs.
                    AgentServiceStatus currentAgentStatus;
                    lock (_stateLock)
                    {
                        currentAgentStatus = _currentAgentStatus;
                    }
                    bool isAgentInitialized =
                        currentAgentStatus == AgentServiceStatus.Running ||
                        currentAgentStatus == AgentServiceStatus.NoFeaturesEnabled;
                    bool isAgentNotStartable =
                        currentAgentStatus == AgentServiceStatus.InitializationError ||
                        currentAgentStatus == AgentServiceStatus.LicenseInvalid;

                    // For example, UpdateSuccess while the agent is Starting shows the
                    // initializing overlay; Running, NoFeaturesEnabled, InitializationError or
                    // LicenseInvalid leave UiState unchanged.
                    if ((definitionStatus.Status == ThreatDefUpdateStatus.UpdateSuccess ||
                         definitionStatus.IsOutdated == false) &&
                        (!isAgentInitialized && !isAgentNotStartable))
                    {
                        UiState = ThreatProtectionUiState.Initializing;
                        _logger.LogInformation($"Setting UiState {UiState} in OnDefinitionStatusReceived");
                        SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                            nameof(MELVINIX.Assets.Strings.GlobalEmpty));
                    }
                });
            }
        }

        /// <summary>
        /// Maps the install phase to the overlay. Downloading is indeterminate, InProgress is
        /// determinate with ProgressPercentage, and Installing or Finalizing show indeterminate
        /// installing text. A null status or any other phase leaves the overlay unchanged.
        /// </summary>
        private void UpdateProgressUI(ProductStatusInfo statusInfo)
        {
            switch (statusInfo?.CurrentPhase)
            {
                case OperationPhase.Downloading:
                    // string.Empty makes SetProgress keep the current ProgressTextKey.
                    SetProgress(true,
                        nameof(MELVINIX.Assets.Strings.DownloadingThreatProtectionPro),
                        string.Empty);

                    if (statusInfo.CurrentAction == RequestAction.Install)
                    {
                        UiState = ThreatProtectionUiState.Installing;
                        _logger.LogInformation($"Setting UiState {UiState} in UpdateProgressUI");
                    }
                    else if (statusInfo.CurrentAction == RequestAction.Update)
                    {
                        UiState = ThreatProtectionUiState.Updating;
                        _logger.LogInformation($"Setting UiState {UiState} in UpdateProgressUI");
                    }
                    break;

                case OperationPhase.InProgress:
                    SetProgress(false,
                        nameof(MELVINIX.Assets.Strings.DownloadingThreatProtectionPro),
                        string.Empty,
                        statusInfo.ProgressPercentage);
                    break;

                case OperationPhase.Installing:
                case OperationPhase.Finalizing:
                    SetProgress(true,
                        nameof(MELVINIX.Assets.Strings.InstallingWithFewMins),
                        nameof(MELVINIX.Assets.Strings.Inprogress));
                    break;
            }
        }

        /// <summary>
        /// OverlayTextKey and IsIndeterminate are overwritten on every call; the percentage and the
        /// progress text change only when supplied.
        /// </summary>
        private void SetProgress(bool isIndeterminate, string overlayText,
            string progressText = null, double? percentage = null)
        {
            _logger.LogDebug("Overlay values IsInitializing: {IsInitializing}, isIndeterminate: {isIndeterminate}, overlayText {overlayText}, progressText: {progressText}, percentage: {percentage}",
                this.IsInitializing,isIndeterminate, overlayText, progressText, percentage);
            IsIndeterminate = isIndeterminate;
            OverlayTextKey = overlayText;

            // For example, with 42.0 shown, 42.05 is ignored and 42.2 is written.
            if (percentage.HasValue && Math.Abs(PercentageValue - percentage.Value) > 0.1)
            {
                PercentageValue = percentage.Value;
            }

            // A null or empty key keeps the previous text, so calls that pass null or string.Empty
            // reuse whatever was set before.
            if (!string.IsNullOrEmpty(progressText))
            {
                ProgressTextKey = progressText;
            }
        }

        private void OnSettingsUpdated(ThreatProtectionSettingsType currentProtections)
        {
            // Only act while the agent proxy is up; otherwise agent/service status
            // events decide where the user goes.
            if (_currentAgentStatus != AgentServiceStatus.NoFeaturesEnabled)
                return;

            // Bitwise test on the flags: any change set that includes WebProtection triggers the
            // initializing overlay, while other flags alone are ignored.
            if ((currentProtections & ThreatProtectionSettingsType.WebProtection) != 0)
            {
                _isAgentInitializing = true;
                RaisePropertyChanged(nameof(IsInitializing));

                UiState = ThreatProtectionUiState.Initializing;
                SetProgress(true, nameof(MELVINIX.Assets.Strings.ThreatProtectionInitializing),
                    nameof(MELVINIX.Assets.Strings.GlobalEmpty));
            }
        }

        /// <summary>
        /// Once configuration has loaded, the agent no longer counts as initializing, and the tabs
        /// are requested unless the reboot-required screen is active.
        /// </summary>
        private void OnConfigurationLoaded()
        {
            _isAgentInitializing = false;
            RaisePropertyChanged(nameof(IsInitializing));
            NavigateToTabsUnlessRebootPending("configuration loaded");
        }

        /// <summary>
        /// Navigates directly, without the _navigationDecided claim or the reboot-screen check.
        /// </summary>
        private void OnLicenseInvalidTimeoutReached()
        {
            // The agent could not get a valid license inside the grace period:
            // show the license error page.
            Navigator.NavigateToError(LicenseInvalidErrorCode);
        }

        /// <summary>
        /// Handles a failed agent-update retry: clears the overlay and either shows the
        /// reboot-required screen, when the failure needs a restart, or returns to the tabs.
        /// </summary>
        private void OnAgentUpdateRetryFailed(InstallerExitCode exitCode)
        {
            bool requiresReboot = InstallerExitCodes.RequiresReboot(exitCode);
            _logger.LogWarning(
                "Threat Protection agent update retry failed ({ExitCode}). {Destination}",
                exitCode,
                requiresReboot
                    ? "Navigating to the reboot-required error screen."
                    : "Keeping the degraded tabs and the recovery banner.");

            UIHelper.RunOnDisplayThread(() =>
            {
                // The flags and the reboot marker are set before navigating, so
                // NavigateToTabsUnlessRebootPending sees the new marker; false means the tabs can
                // show.
                lock (_stateLock)
                {
                    _isAgentInitializing = false;
                    _isManagedProductInitializing = false;
                    UiState = ThreatProtectionUiState.None;
                    _isRebootRequiredScreenActive = requiresReboot;
                    RaisePropertyChanged(nameof(IsInitializing));
                }

                if (requiresReboot)
                {
                    Navigator.NavigateToError(exitCode, RequestAction.Update);
                }
                else
                {
                    NavigateToTabsUnlessRebootPending("failed retry");
                }
            });
        }

        /// <summary>
        /// Runs a background task that ticks every 2 seconds for up to 120 seconds, then checks
        /// whether the service exists and navigates to the not-installed or stopped error. It exits
        /// early when StopMonitorAgent cancels it or a managed-product install or update begins.
        /// </summary>
        private void StartMonitorAgent()
        {
            // A running monitor is not restarted, so its 120 seconds keep counting from its own
            // start.
            if (_isMonitoringAgent)
                return;

            _isMonitoringAgent = true;
            // Disposes any leftover token from a finished monitor before creating a new one.
            StopMonitorAgent();

            _agentMonitorCts = new CancellationTokenSource();
            var token = _agentMonitorCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    TimeSpan totalDuration = TimeSpan.FromSeconds(MaxAgentInactiveSeconds);
                    TimeSpan elapsed = TimeSpan.Zero;

                    while (elapsed < totalDuration)
                    {
                        lock (_stateLock)
                        {
                            // Checked before each wait: once an install or update is preparing or
                            // downloading, the monitor ends.
                            if (_isManagedProductInitializing)
                            {
                                _logger.LogInformation("Agent inactivity monitor exiting early because a managed-product install/update is in progress.");
                                return;
                            }
                        }

                        await Task.Delay(AgentInactiveCheckInterval, token).ConfigureAwait(false);
                        // Catches a cancel that arrives just as the delay completes.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Elapsed grows in 2-second steps (2, 4, … 120), so the loop waits 60
                        // times.
                        elapsed += AgentInactiveCheckInterval;
                    }

                    // Same Disambiguation check as HandleInterruption.
                    bool serviceInstalled = await ServiceHelper.ServiceExistsAsync(Strings.ThreatProtectionServiceName, token).ConfigureAwait(false);

                    // Picks the error screen the same way DelayAndShowStoppedAsync does, but
                    // without claiming _navigationDecided.
                    if (!serviceInstalled)
                    {
                        _logger.LogWarning("Agent inactive for {Seconds}s and service {ServiceName} is not installed on the system; navigating to ServiceNotInstalled.", MaxAgentInactiveSeconds, Strings.ThreatProtectionServiceName);
                        Navigator.NavigateToError(ServiceNotInstalledErrorCode);
                    }
                    else
                    {
                        _logger.LogWarning("Agent inactive for {Seconds}s; navigating to ServiceStopped.", MaxAgentInactiveSeconds);
                        Navigator.NavigateToError(ServiceStoppedExitCode);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while monitoring agent.");
                }
                finally
                {
                    // Cleared on every exit, so StartMonitorAgent can start a new monitor only
                    // after this task ends; StopMonitorAgent alone does not clear it.
                    _isMonitoringAgent = false;
                }
            });
        }

        /// <summary>
        /// Cancels and disposes the current monitor token and forgets it; any exception is logged.
        /// </summary>
        private void StopMonitorAgent()
        {
            try
            {
                _agentMonitorCts?.Cancel();
                _agentMonitorCts?.Dispose();
                _agentMonitorCts = null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while stop monitoring agent.");
            }
        }

        #endregion Status Handlers
    }
}
