/*
 * A Prism dialog view model with two flows. In the on-demand flow the user picks a scan type and
 * starts a scan straight away. In the scheduled flow the user picks a type, then days, an hour, a
 * minute and catch-up, and saves a scheduled scan. OnDialogOpened chooses the mode and can fill
 * the form from an existing scan. ContinueCommand moves from the type step to the schedule step.
 * Any change to hour, minute or a day toggle checks the choice for a clash with the scans in
 * WebProtectionService.ScheduledScans. Both async operations use one shared cancellation source,
 * which OnDialogClosed cancels, and on success they close the dialog through RequestClose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.ThreatProtection.Results;
using MELVINIX.Telemetry.Constants;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Services;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using Tpservices;
using UILib.Utils;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

/// <summary>
/// Bound state is kept through the inherited Get and Set, keyed by string, and the computed
/// visibility flags raise their own change notifications from the setters they depend on.
/// </summary>
public class AddScheduledScanDialogViewModel : BindableProperty, IDialogAware
    {
        /// <summary>
        /// OnDialogOpened reads ScanNowModeKey, ModeParameterKey and ScanParameterKey.
        /// StartScanAsync writes the ScanId, ScanTypeLabel, ScanType and StartedScanFolderPath keys
        /// into its OK result, and ModeParameterKey is also the storage key behind Mode.
        /// </summary>
        public const string ScanParameterKey = "Scan";
        public const string ScanNowModeKey = "ScanNowMode";
        public const string ScanIdParameterKey = "ScanId";
        public const string ScanTypeLabelParameterKey = "ScanTypeLabel";
        public const string ScanTypeParameterKey = "ScanType";
        public const string ModeParameterKey = "Mode";
        public const string StartedScanFolderPathParameterKey = "StartedScanFolderPath";

        /// <summary>
        /// HoursPerDay yields hour options 0 through 23, and StartScanTimeoutSeconds caps how long
        /// ScanCreateAsync may run before it is cancelled.
        /// </summary>
        private const int HoursPerDay = 24;
        private const int StartScanTimeoutSeconds = 30;

        private readonly WebProtectionService _webProtectionService;
        private readonly ThreatProtectionService _threatProtection;
        private readonly ITelemetryService _telemetryService;
        private readonly AntiVirusConflictChecker _antivirusConflictChecker;
        private readonly ILogger _logger;

        private DelegateCommand _continueCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _addScanCommand;
        private DelegateCommand _startScanCommand;
        private DelegateCommand _browseCommand;
        private DelegateCommand<string> _selectTypeCommand;
        /// <summary>
        /// An empty _existingId means a new scan. Otherwise it is the id of the scan being edited,
        /// which the clash check skips and which AddScanAsync reuses. _existingEnabled carries the
        /// edited scan's enabled flag through a save, and new scans save as enabled.
        /// </summary>
        private string _existingId;
        private bool _existingEnabled = true;

        /// <summary>
        /// Created lazily by the first start or add operation and cancelled in OnDialogClosed, so
        /// an in-flight agent request stops when the dialog goes away.
        /// </summary>
        private CancellationTokenSource _closeCancellation;

        /// <summary>
        /// Quarter-hour minute choices; SelectedMinute is not checked against this list, only
        /// clamped to 0–59 when the scan is saved.
        /// </summary>
        [SuppressMessage("Usage", "UC001:Field/Property \'MinuteOptions\' is initialized but it is not being used")]
        public IReadOnlyList<int> MinuteOptions { get; } = [0, 15, 30, 45];
        
        /// <summary>
        /// The dialog starts on the type step in schedule mode with Quick preselected, so Continue
        /// and Start Scan are enabled before the user picks anything.
        /// </summary>
        public AddScheduledScanDialogViewModel(
            WebProtectionService webProtectionService,
            ThreatProtectionService threatProtection,
            ITelemetryService telemetryService,
            AntiVirusConflictChecker antivirusConflictChecker,
            ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(webProtectionService, "webProtectionService");
            Guard.Requires.NotNull(threatProtection, "threatProtection");
            Guard.Requires.NotNull(telemetryService, "telemetryService");
            Guard.Requires.NotNull(antivirusConflictChecker, "antivirusConflictChecker");
            Guard.Requires.NotNull(loggerProvider, "loggerProvider");
            _webProtectionService = webProtectionService;
            _threatProtection = threatProtection;
            _telemetryService = telemetryService;
            _antivirusConflictChecker = antivirusConflictChecker;
            _logger = loggerProvider.CreateLogger(nameof(AddScheduledScanDialogViewModel));
            HourOptions = BuildHourOptions();
            DayToggles = BuildDayToggles();

            foreach (var toggle in DayToggles)
            {
                // Day toggles are not observed by AddScanCommand, so this subscription is what
                // re-runs the clash check and command state when a day is ticked or cleared.
                toggle.PropertyChanged += OnDayToggleChanged;
            }

            IsTypeStep = true;
            Title = Strings.AddNewScanDialogTitle;
            Mode = AddScheduledScanDialogMode.ScheduleScan;
            SelectType(nameof(ScanType.Quick));
        }
        
        public event Action<IDialogResult> RequestClose;
        
        /// <summary>
        /// The mode-derived flags have no storage of their own, so every Mode change must raise
        /// them here or the bound buttons and sections would go stale.
        /// </summary>
        public AddScheduledScanDialogMode Mode
        {
            get => Get(ModeParameterKey, AddScheduledScanDialogMode.ScheduleScan);
            private set
            {
                Set(value, ModeParameterKey);
                RaisePropertyChanged(nameof(IsStartScanMode));
                RaisePropertyChanged(nameof(IsScheduleScanMode));
                RaisePropertyChanged(nameof(IsContinueButtonVisible));
                RaisePropertyChanged(nameof(IsStartScanButtonVisible));
            }
        }

        public bool IsStartScanMode => Mode == AddScheduledScanDialogMode.StartScan;
        
        public bool IsScheduleScanMode => Mode == AddScheduledScanDialogMode.ScheduleScan;
        
        /// <summary>Type selection + Continue — only the main new-scan flow.</summary>
        public bool IsContinueButtonVisible => IsTypeStep && IsScheduleScanMode;

        /// <summary>Type selection + Start Scan — only the on-demand flow.</summary>
        public bool IsStartScanButtonVisible => IsTypeStep && IsStartScanMode;
        
        /// <summary>
        /// IsTypeStep also feeds both button-visibility flags, so leaving the type step hides
        /// Continue and Start Scan together.
        /// </summary>
        public bool IsTypeStep
        {
            get => Get(nameof(IsTypeStep), false);
            private set
            {
                Set(value, nameof(IsTypeStep));
                RaisePropertyChanged(nameof(IsContinueButtonVisible));
                RaisePropertyChanged(nameof(IsStartScanButtonVisible));
            }
        }
        
        public string Title
        {
            get => Get<string>(nameof(Title));
            private set => Set(value, nameof(Title));
        }

        public bool IsScheduleStep
        {
            get => Get(nameof(IsScheduleStep), false);
            private set => Set(value, nameof(IsScheduleStep));
        }

        public ScanType SelectedType
        {
            get => Get(nameof(SelectedType), ScanType.None);
            private set => Set(value, nameof(SelectedType));
        }

        public bool IsQuickSelected
        {
            get => Get(nameof(IsQuickSelected), false);
            private set => Set(value, nameof(IsQuickSelected));
        }

        public bool IsFullSelected
        {
            get => Get(nameof(IsFullSelected), false);
            private set => Set(value, nameof(IsFullSelected));
        }

        public bool IsFolderSelected
        {
            get => Get(nameof(IsFolderSelected), false);
            private set => Set(value, nameof(IsFolderSelected));
        }

        public string FolderPath
        {
            get => Get<string>(nameof(FolderPath));
            set => Set(value, nameof(FolderPath));
        }

        /// <summary>
        /// Built once in Monday-to-Sunday order, and the constructor subscribes to each instance,
        /// so the list must not be replaced.
        /// </summary>
        public IReadOnlyList<DayToggleOption> DayToggles { get; }
        
        public IReadOnlyList<int> HourOptions { get; }

        public bool CatchUpEnabled
        {
            get => Get(nameof(CatchUpEnabled), false);
            set => Set(value, nameof(CatchUpEnabled));
        }
        
        /// <summary>
        /// Set returns true only on an actual change, so the clash check runs only when the hour
        /// really changes.
        /// </summary>
        public int? SelectedHour
        {
            get => Get<int?>(nameof(SelectedHour));
            set
            {
                if (Set(value, nameof(SelectedHour)))
                {
                    UpdateSlotTakenState();
                }
            }
        }

        public int? SelectedMinute
        {
            get => Get<int?>(nameof(SelectedMinute));
            set
            {
                if (Set(value, nameof(SelectedMinute)))
                {
                    UpdateSlotTakenState();
                }
            }
        }

        /// <summary>True when the currently selected days+time would collide with an existing scheduled scan.</summary>
        public bool IsSlotTaken
        {
            get => Get(nameof(IsSlotTaken), false);
            private set => Set(value, nameof(IsSlotTaken));
        }

        /// <summary>
        /// CanContinue reads SelectedType, but SelectType always updates the three Is*Selected
        /// flags with it, so observing those flags re-evaluates the command on every type change.
        /// </summary>
        public DelegateCommand ContinueCommand => _continueCommand ??= new DelegateCommand(GoToScheduleStep, CanContinue)
            .ObservesProperty(() => IsQuickSelected)
            .ObservesProperty(() => IsFullSelected)
            .ObservesProperty(() => IsFolderSelected)
            .ObservesProperty(() => FolderPath);
        
        public DelegateCommand CancelCommand => _cancelCommand ??= new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });

        /// <summary>
        /// The async lambda is not awaited by the command, so AddScanAsync handles its own
        /// exceptions, and IsBusy blocks a second save while one is running.
        /// </summary>
        public DelegateCommand AddScanCommand => _addScanCommand ??= new DelegateCommand(async () => await AddScanAsync(), CanAddScan)
            .ObservesProperty(() => SelectedHour)
            .ObservesProperty(() => SelectedMinute)
            .ObservesProperty(() => IsSlotTaken)
            .ObservesProperty(() => IsBusy);
        
        public bool IsBusy
        {
            get => Get(nameof(IsBusy), false);
            private set => Set(value, nameof(IsBusy));
        }

        public bool HasError
        {
            get => Get(nameof(HasError), false);
            private set => Set(value, nameof(HasError));
        }

        public DelegateCommand StartScanCommand => _startScanCommand ??= new DelegateCommand(
                async () => await StartScanAsync(), CanStartScan)
            .ObservesProperty(() => IsQuickSelected)
            .ObservesProperty(() => IsFullSelected)
            .ObservesProperty(() => IsFolderSelected)
            .ObservesProperty(() => FolderPath)
            .ObservesProperty(() => IsBusy);

        public DelegateCommand BrowseCommand => _browseCommand ??= new DelegateCommand(BrowseForFolder);

        public DelegateCommand<string> SelectTypeCommand => _selectTypeCommand ??= new DelegateCommand<string>(SelectType);

        /// <summary>
        /// Closing is never blocked, even mid-request; in-flight work is cancelled in
        /// OnDialogClosed instead.
        /// </summary>
        public bool CanCloseDialog() => true;

        /// <summary>
        /// Cancels any pending create or schedule request and releases the shell busy state set in
        /// OnDialogOpened.
        /// </summary>
        public void OnDialogClosed()
        {
            _closeCancellation?.Cancel();
            ShellViewModel.SetShellBusyState(false, true);
        }

        /// <summary>
        /// Order matters: ScanNowMode switches to StartScan with the type-selection title, and an
        /// explicit Mode then overrides both mode and title. For example, ScanNowMode true plus
        /// Mode ScheduleScan ends in ScheduleScan with the add-scan title. Null parameters keep the
        /// constructor defaults, but the shell is still marked busy.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            ShellViewModel.SetShellBusyState(true, true);
            if (parameters == null) return;
            
            if (parameters.TryGetValue<bool>(ScanNowModeKey, out var scanNowMode) && scanNowMode)
            {
                Mode = AddScheduledScanDialogMode.StartScan;
                Title = Strings.SelectScanType;
            }
            
            if (parameters.TryGetValue<AddScheduledScanDialogMode>(ModeParameterKey, out var mode))
            {
                Title = Strings.AddNewScanDialogTitle;
                Mode = mode;
            }

            if (parameters.TryGetValue<ScheduledScanItem>(ScanParameterKey, out var existing) && existing != null)
            {
                PrepopulateFrom(existing);
            }
        }

        /// <summary>
        /// Builds the request through the shared WebProtectionService builder, then sets
        /// CatchUpEnabled on it from the item.
        /// </summary>
        internal static ScheduledScan BuildScheduledScanRequest(ScheduledScanItem item)
        {
            var request = WebProtectionService.BuildScheduledScanRequest(item);
            request.CatchUpEnabled = item.CatchUpEnabled;
            return request;
        }
            
        private static IReadOnlyList<int> BuildHourOptions() => Enumerable.Range(0, HoursPerDay).ToArray();
        
        /// <summary>
        /// ScanType.None and any other unlisted value fall back to the Quick Scan label.
        /// </summary>
        private static string ResolveScanTypeLabel(ScanType type) => type switch
        {
            ScanType.Quick => Strings.QuickScan,
            ScanType.Full => Strings.FullScan,
            ScanType.Folder => Strings.FolderScan,
            _ => Strings.QuickScan
        };

        private static IReadOnlyList<DayToggleOption> BuildDayToggles() => new[]
        {
            CreateDayToggle(DayOfWeek.Monday),
            CreateDayToggle(DayOfWeek.Tuesday),
            CreateDayToggle(DayOfWeek.Wednesday),
            CreateDayToggle(DayOfWeek.Thursday),
            CreateDayToggle(DayOfWeek.Friday),
            CreateDayToggle(DayOfWeek.Saturday),
            CreateDayToggle(DayOfWeek.Sunday)
        };

        private static DayToggleOption CreateDayToggle(DayOfWeek day) => new(day);

        /// <summary>
        /// Only IsSelected changes matter; other property changes on a toggle are ignored.
        /// </summary>
        private void OnDayToggleChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DayToggleOption.IsSelected))
                return;

            UpdateSlotTakenState();
            _addScanCommand?.RaiseCanExecuteChanged();
        }

        private void UpdateSlotTakenState()
        {
            IsSlotTaken = FindConflictingScan() != null;
        }

        /// <summary>
        /// Returns null until an hour, a minute and at least one day are chosen, or when no scans
        /// are loaded. Otherwise it returns the first non-null existing scan, other than the one
        /// being edited (ordinal id match), with the same hour and minute and at least one shared
        /// day. Example: an existing Mon/Wed 09:30 scan clashes with Wed/Fri 09:30 through
        /// Wednesday, but not with Wed/Fri 09:45.
        /// </summary>
        private ScheduledScanItem FindConflictingScan()
        {
            if (!SelectedHour.HasValue || !SelectedMinute.HasValue)
                return null;

            var selectedDays = DayToggles.Where(t => t.IsSelected).Select(t => t.Day).ToList();
            if (selectedDays.Count == 0)
                return null;

            if (_webProtectionService.ScheduledScans is null) return null;
            // ToList takes a snapshot before searching the collection.
            return _webProtectionService.ScheduledScans.ToList().FirstOrDefault(existing => 
                !(existing is null) &&
                (string.IsNullOrEmpty(_existingId) || !string.Equals(existing.Id, _existingId, StringComparison.Ordinal)) &&
                existing.Hour == SelectedHour.Value &&
                existing.Minute == SelectedMinute.Value &&
                existing.Days is not null &&
                existing.Days.Intersect(selectedDays).Any());
        }

        /// <summary>
        /// _existingId is set first so the clash checks triggered by the hour, minute and toggle
        /// setters below already skip the scan being edited.
        /// </summary>
        private void PrepopulateFrom(ScheduledScanItem existing)
        {
            _existingId = existing.Id;
            _existingEnabled = existing.Enabled;
            CatchUpEnabled = existing.CatchUpEnabled;
            // The type goes through its enum name so SelectType sets SelectedType and the three
            // selection flags together.
            SelectType(existing.Type.ToString());
            FolderPath = existing.FolderPath;
            SelectedHour = existing.Hour;
            SelectedMinute = existing.Minute;

            // A scan with null Days clears every toggle, which leaves AddScanCommand disabled
            // until a day is chosen.
            var selectedDays = existing.Days ?? [];
            foreach (var toggle in DayToggles)
            {
                toggle.IsSelected = selectedDays.Contains(toggle.Day);
            }

            // Runs once more after all toggles are set, so IsSlotTaken reflects the final
            // combination of days and time.
            UpdateSlotTakenState();
        }

        /// <summary>
        /// A name that does not parse leaves the previous selection untouched. A name that parses
        /// sets exactly the matching flag and clears the other two.
        /// </summary>
        private void SelectType(string typeName)
        {
            if (!Enum.TryParse<ScanType>(typeName, out var type))
            {
                return;
            }

            SelectedType = type;
            IsQuickSelected = type == ScanType.Quick;
            IsFullSelected = type == ScanType.Full;
            IsFolderSelected = type == ScanType.Folder;
        }

        /// <summary>
        /// Quick and Full can always continue; Folder needs a non-blank path.
        /// </summary>
        private bool CanContinue() => SelectedType != ScanType.Folder || !string.IsNullOrWhiteSpace(FolderPath);

        private bool CanStartScan() => !IsBusy
                                       && (SelectedType != ScanType.Folder || !string.IsNullOrWhiteSpace(FolderPath));

        /// <summary>
        /// The IsTypeStep setter hides the Continue and Start Scan buttons as the schedule step
        /// appears.
        /// </summary>
        private void GoToScheduleStep()
        {
            IsTypeStep = false;
            IsScheduleStep = true;
            Title = Strings.SetScheduleDialogTitle;
        }

        /// <summary>
        /// Sends a one-off scan request with default options. The dialog closes with OK and the
        /// scan's details only when the agent accepts and the dialog is still open; on failure
        /// HasError is set and the dialog stays open.
        /// </summary>
        private async Task StartScanAsync()
        {
            var request = BuildScanCreateRequest();
            request.Options = WebProtectionService.CreateDefaultScanOptions();
            BreadcrumbAntivirusPresent(ScanParameterKey);
            IsBusy = true;
            HasError = false;
            var startedScanId = string.Empty;
            // Reuses the shared source when one exists, so a close during either operation cancels
            // this request too.
            var closeCancellation = _closeCancellation ??= new CancellationTokenSource();

            try
            {
                // The linked token fires on dialog close or after 30 seconds, whichever comes
                // first. Both sources are disposed when the try block ends.
                using var startCancellation = new CancellationTokenSource(
                    TimeSpan.FromSeconds(StartScanTimeoutSeconds));
                using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    closeCancellation.Token, startCancellation.Token);

                var result = await _threatProtection.ScanCreateAsync(
                    request,
                    linkedCancellation.Token);

                // A successful call is not enough; the agent's own response code must also be
                // Success, and a missing Data or Status counts as failure.
                if (!result.IsSuccess
                    || result.Data?.Status?.Response_ != ResponseCodes.Success)
                {
                    var reason = result.ErrorMessage ?? result.Data?.Status?.Error;
                    _logger.LogWarning(
                        "Failed to start on-demand scan. Error - {Error}", reason);

                    _telemetryService.RecordEvent(
                        TelemetryConstants.Events.ScheduleScanCreateFailed,
                        new Dictionary<string, string>
                        {
                            ["module"] = "threat_protection",
                            ["scan_kind"] = SelectedType.ToString(),
                            ["failure_reason"] = "agent_rejected"
                        },
                        new Dictionary<string, object>
                        {
                            ["exception_message"] = reason ?? string.Empty
                        }, TelemetryLevel.Warning);

                    HasError = true;
                    return;
                }
                // May stay null if the agent returns no scan id; the later stop and close steps
                // handle an empty id.
                startedScanId = result.Data?.ScanId?.Id;
            }
            catch (OperationCanceledException)
            {
                // NOTE: The user dismissed the dialog before the request
                // settled (or the 30 s clock ran out).
                _logger.LogInformation(
                    "On-demand scan creation abandoned: dialog closed while the request was in flight.");
                // HasError is not set here, so a timeout also ends without an error shown.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while starting on-demand scan.");

                _telemetryService.RecordException(
                    ex,
                    new Dictionary<string, string>
                    {
                        ["module"] = "threat_protection",
                        ["Action"] = "scan_create",
                        ["scan_kind"] = SelectedType.ToString()
                    });

                HasError = true;
                return;
            }
            finally
            {
                // Runs before the close check below, so the busy state is cleared even when the
                // created scan is then stopped.
                IsBusy = false;
            }

            // The request can finish just as the dialog closes; the token is checked again because
            // nothing catches an exception at that point.
            if (closeCancellation.IsCancellationRequested)
            {
                // NOTE: The dialog is closing. Nothing will
                // ever consume this scan ID, so stop the scan rather than
                // leaving it running orphaned on the agent.
                _logger.LogInformation(
                    "On-demand scan {ScanId} was created while the dialog was being dismissed; stopping it.",
                    startedScanId);
                if (!string.IsNullOrEmpty(startedScanId))
                {
                    // The stop call is fire-and-forget; its task is discarded and never awaited.
                    _ = _webProtectionService.StopScanAsync(startedScanId);
                }
                return;
            }

            // NOTE: close with the details of the started scan
            var dialogParameters = new DialogParameters
            {
                { ScanIdParameterKey, startedScanId },
                { ScanTypeLabelParameterKey, ResolveScanTypeLabel(SelectedType) },
                { ScanTypeParameterKey, SelectedType },
                { StartedScanFolderPathParameterKey, SelectedType == ScanType.Folder ? FolderPath : null }
            };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
        }

        /// <summary>
        /// The antivirus lookup is not awaited. Its result is used only if the task has already
        /// finished successfully with at least one name; otherwise nothing is logged or recorded.
        /// </summary>
        private void BreadcrumbAntivirusPresent(string origin)
        {
            var detectTask = _antivirusConflictChecker.GetInstalledAntivirusAsync();
            if (detectTask.Status != TaskStatus.RanToCompletion || detectTask.Result.Length == 0) return;
            
            var antivirusNames = string.Join(", ", detectTask.Result);
            _logger.LogInformation("{Origin} ({ScanType}) was triggered when an existing antivirus is present: {Antivirus}", origin, SelectedType, antivirusNames);
            _telemetryService.AddBreadcrumbs($"{origin} ({SelectedType}) was triggered when an existing antivirus is present: {antivirusNames}", TelemetryLevel.Warning);
        }

        /// <summary>
        /// Maps the client scan type to the agent's type, and adds a path only for a folder scan
        /// with a non-blank FolderPath.
        /// </summary>
        private ScanCreateRequest BuildScanCreateRequest()
        {
            var request = new ScanCreateRequest
            {
                Type = ScanKindMapper.MapClientScanTypeToAgentScanType(SelectedType)
            };

            if (SelectedType == ScanType.Folder && !string.IsNullOrWhiteSpace(FolderPath))
            {
                request.Paths.Add(FolderPath);
            }

            return request;
        }

        /// <summary>
        /// Enabled only when idle, with no clash, an hour and a minute chosen, and at least one day
        /// ticked.
        /// </summary>
        private bool CanAddScan()
        {
            return !IsBusy
                   && !IsSlotTaken
                   && SelectedHour.HasValue
                   && SelectedMinute.HasValue
                   && DayToggles.Any(t => t.IsSelected);
        }

        /// <summary>
        /// Saves the form as a scheduled scan. A new scan gets a fresh id; an edit keeps its id and
        /// enabled state. The dialog closes with OK on success; on failure HasError is set and the
        /// dialog stays open.
        /// </summary>
        private async Task AddScanAsync()
        {
            var selectedDays = DayToggles.Where(t => t.IsSelected).Select(t => t.Day).ToList();
            if (selectedDays.Count == 0)
            {
                return;
            }

            // NOTE: Re-check immediately before sending, in case slot filled while dialog was open.
            UpdateSlotTakenState();
            if (IsSlotTaken)
            {
                return;
            }
            
            var isNewScheduledScan = false;
            if (string.IsNullOrEmpty(_existingId))
            {
                // The fresh id is a GUID in "N" form (32 hex digits, no hyphens). It stays in
                // _existingId even if the save fails, so a retry counts as an edit and skips this
                // id in the clash check.
                _existingId = Guid.NewGuid().ToString("N");
                isNewScheduledScan = true;
            }
            
            var scan = new ScheduledScanItem
            {
                Id = _existingId,
                Type = SelectedType,
                FolderPath = SelectedType == ScanType.Folder ? FolderPath : null,
                Days = selectedDays,
                Hour = Math.Clamp(SelectedHour.GetValueOrDefault(), 0, 23),
                Minute = Math.Clamp(SelectedMinute.GetValueOrDefault(), 0, 59),
                Enabled = _existingEnabled,
                CatchUpEnabled = CatchUpEnabled
            };
            
            BreadcrumbAntivirusPresent(isNewScheduledScan ? "Scheduled scan" : "Scheduled scan edit");
            
            IsBusy = true;
            HasError = false;

            var closeCancellation = _closeCancellation ??= new CancellationTokenSource();

            try
            {
                var request = BuildScheduledScanRequest(scan);
                // Unlike StartScanAsync, only a dialog close cancels this call; there is no
                // timeout.
                var result = await _threatProtection.ScheduleScansAsync(request, closeCancellation.Token);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning("Failed to schedule scan {ScanId}. Error - {Error}", scan.Id, result.ErrorMessage);
                    
                    var telemetryTags = new Dictionary<string, string>
                    {
                        ["module"] = "threat_protection",
                        ["scan_kind"] = request.Scan.Type.ToString(),
                        ["Action"] = isNewScheduledScan ? "add" : "edit",
                        ["failure_reason"] = "agent_rejected"
                    };
                    var telemetryProps = new Dictionary<string, object>
                    {
                        ["exception_message"] = result.ErrorMessage ?? string.Empty
                    };
                    _telemetryService.RecordEvent(TelemetryConstants.Events.ScheduleScanSaveFailed, telemetryTags, telemetryProps, TelemetryLevel.Warning);
                    
                    HasError = true;
                    return;
                }

                // The created event is recorded only for new scans; edits record nothing on
                // success.
                if (isNewScheduledScan)
                {
                    var tagProperties = new List<KeyValuePair<string, string>>
                    {
                        new("module", "threat_protection"),
                        new("scan_type", "Scheduled"),
                        new("scan_kind", request.Scan.Type.ToString())
                    };
            
                    _telemetryService.RecordEvent(TelemetryConstants.Events.ScheduleScanCreated, tagProperties);
                }
                // Closes with OK and no parameters; the opener is expected to reload the scan
                // list.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (OperationCanceledException)
            {
                // Dialog closed while the request was in flight; nothing to report.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while scheduling scan {ScanId}", scan.Id);
                
                var exceptionTags = new Dictionary<string, string>
                {
                    ["module"] = "threat_protection",
                    ["Action"] = isNewScheduledScan ? "schedule_add" : "schedule_edit",
                    ["scan_kind"] = SelectedType.ToString()
                };
                _telemetryService.RecordException(ex, exceptionTags);
                
                HasError = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens a modal folder picker at the current FolderPath if that folder exists, otherwise
        /// at the user profile. Cancelling leaves FolderPath unchanged, and a new path re-evaluates
        /// Continue and Start Scan through their observed properties.
        /// </summary>
        private void BrowseForFolder()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Strings.EnterFolderPath,
                SelectedPath = Directory.Exists(FolderPath)
                    ? FolderPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderPath = dialog.SelectedPath;
            }
        }
    }
