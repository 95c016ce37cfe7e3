/*
 * A dialog view model that shows a threat-protection scan report: OnDialogOpened takes the
 * DeviceScanItem passed under ScanParameterKey, and ApplyScan fills the title, flags and a
 * filtered, sorted list of report rows. For device scans with an agent scan id, ApplyScan then
 * starts an async load that replaces those rows with detections fetched from
 * ThreatProtectionService. The private _items collection is shared by the list view, the detection
 * load, search filtering and allow-list refresh. The mark-as-safe and restore commands open
 * confirmation dialogs whose confirm button runs the service call and updates row or report state
 * afterwards.
 */
using MELVINIX.ThreatProtection.Activities;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using Microsoft.Web.WebView2.Wpf;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Model;
using MELVINIX.Core.Modules;
using CyviNor.Utils;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using CyviNor.Helpers;
using MELVINIX.Services.Dialogs;
using MELVINIX.Services.Dialogs.Dtos;
using System.Globalization;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Interfaces;
using MELVINIX.ThreatProtection.Model;
using MELVINIX.ThreatProtection.Results;
using System.Threading.Tasks;
using CyviNor.ViewModels;
using UILib.Converters;
using UILib.Utils;
using Prism.Services.Dialogs;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using CyviNor.Services;
using Guard = UILib.Utils.Guard;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

/// <summary>
/// Implements IDialogAware so the dialog host can open it with parameters, close it through
/// RequestClose and ask whether it may close.
/// </summary>
public class DeviceScanReportViewModel : BindableProperty, IDialogAware
{
    /// <summary>
    /// Name of the dialog parameter that must hold the DeviceScanItem to display; any other
    /// parameter name is ignored.
    /// </summary>
    public const string ScanParameterKey = "Scan";

    /// <summary>
    /// The list reserves one row height per blocked item, capped at the maximum. For example, 3
    /// items reserve 3 × 82 = 246, while 10 items would need 820 and are capped at 410.
    /// </summary>
    private const double ListItemHeight = 82.0;
    private const double MaxReservedListHeight = 410.0;

    /// <summary>
    /// A process path with this extension is shown as localized narration text instead of its file
    /// name.
    /// </summary>
    private const string TemporaryFileExtension = ".tmp";

    private readonly ThreatProtectionService _threatProtectionService;
    private readonly WebProtectionService _webProtectionService;
    private readonly IDialogService _dialogService;
    private readonly ITelemetryService _telemetryService;
    private readonly ILogger _logger;

    /// <summary>
    /// One static converter instance is shared, so search can match the same localized action text
    /// the list displays.
    /// </summary>
    private static readonly ThreatActionToTextConverter ActionTextConverter = new();

    private DelegateCommand? _closeCommand;
    private DelegateCommand? _clearSearchCommand;
    private DelegateCommand? _restoreFilesCommand;
    private DelegateCommand<DeviceScanReportItem>? _markAsSafeCommand;

    /// <summary>
    /// Replaced on each ApplyScan and refilled in place by LoadScanDetectionsAsync; the
    /// CollectionViewSource wraps this exact instance, so it is cleared and refilled rather than
    /// reassigned.
    /// </summary>
    private ObservableCollection<DeviceScanReportItem>? _items;
    /// <summary>
    /// Kept non-null by the SearchText setter, so FilterItem can test it without a null check.
    /// </summary>
    private string _searchText = string.Empty;

    public DeviceScanReportViewModel(
        ThreatProtectionService threatProtectionService,
        WebProtectionService webProtectionService,
        IDialogService dialogService,
        ITelemetryService telemetryService,
        ILoggerProvider loggerProvider)
    {
        Guard.Requires.NotNull(threatProtectionService);
        Guard.Requires.NotNull(webProtectionService);
        Guard.Requires.NotNull(dialogService);
        Guard.Requires.NotNull(telemetryService);
        Guard.Requires.NotNull(loggerProvider);

        _threatProtectionService = threatProtectionService;
        _webProtectionService = webProtectionService;
        _dialogService = dialogService;
        _telemetryService = telemetryService;
        _logger = loggerProvider.CreateLogger(nameof(DeviceScanReportViewModel));
    }

    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// IsDialogAware title; it follows WindowTitle, which is built in ApplyScan.
    /// </summary>
    public string Title => WindowTitle;

    public string? WindowTitle
    {
        get => Get<string?>();
        private set => Set(value);
    }

    public string? ReportTitle
    {
        get => Get<string?>();
        private set => Set(value);
    }

    public DeviceScanItem? Scan
    {
        get => Get<DeviceScanItem?>();
        private set => Set(value);
    }

    public string? DetectionFileName
    {
        get => Get<string?>();
        private set => Set(value);
    }

    /// <summary>
    /// Set to false before a dialog opens and to true when that dialog returns OK, so the view can
    /// move focus back to the close button.
    /// </summary>
    public bool ReturnFocusToCloseButton
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool IsDetailReport
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool IsActiveProtectionReport
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool IsAntiRansomwareReport
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    /// <summary>
    /// Starts false and becomes true only when the backup check for an anti-ransomware report finds
    /// a backup; a successful restore turns it off again.
    /// </summary>
    public bool CanRestoreFiles
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    /// <summary>
    /// True for detail reports that are not active-protection reports.
    /// </summary>
    public bool IsLabeledDetailReport
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool HasNoBlockedItems
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool HasSearchResults
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool HasSearchQuery
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool IsLoading
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    public bool HasLoadError
    {
        get => Get(defaultValue: false);
        private set => Set(value);
    }

    /// <summary>
    /// Height the view reserves for the list, computed in ApplyScan from the blocked count.
    /// </summary>
    public double EstimatedListHeight
    {
        get => Get(defaultValue: 0.0);
        private set => Set(value);
    }

    public CollectionViewSource? ItemsSource
    {
        get => Get<CollectionViewSource?>();
        private set => Set(value);
    }

    public DeviceScanReportItem? ActiveProtectionItem
    {
        get => Get<DeviceScanReportItem?>();
        private set => Set(value);
    }

    /// <summary>
    /// Each real change updates HasSearchQuery, reapplies the view filter and then recomputes
    /// HasSearchResults from the filtered view.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null value while the text is already empty still passes this check, because null
            // differs from the empty string; it is then stored as empty and the change is raised.
            if (_searchText == value)
                return;

            _searchText = value ?? string.Empty;

            RaisePropertyChanged(nameof(SearchText));

            HasSearchQuery = !string.IsNullOrEmpty(_searchText);

            // Refresh makes the view rerun FilterItem on every row with the new text.
            ItemsSource?.View?.Refresh();

            // Must run after Refresh, because it reads View.IsEmpty, which only reflects the new
            // filter once the view has been refreshed.
            UpdateResultFlags();
        }
    }

    /// <summary>
    /// Created on first access and cached; closing always reports OK.
    /// </summary>
    public DelegateCommand CloseCommand => _closeCommand ??= new DelegateCommand(() =>
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));

    public DelegateCommand ClearSearchCommand => _clearSearchCommand ??= new DelegateCommand(() =>
        SearchText = string.Empty);

    /// <summary>
    /// CanExecute only rejects null, so execution returns early when a row has neither a report id
    /// nor a file hash and there is nothing to identify it by.
    /// </summary>
    public DelegateCommand<DeviceScanReportItem> MarkAsSafeCommand => _markAsSafeCommand ??= new(item =>
    {
        if (item is null || (string.IsNullOrEmpty(item.ReportId) && string.IsNullOrEmpty(item.FileHash)))
            return;

        try
        {
            // Cancel is the default button. The Add button's async action does the work, returning
            // true only when the file was restored or allow-listed.
            var actions = new List<DialogActionEx>
            {
                DialogActionHelper.CreateActionButton(
                    buttonText: Strings.Cancel,
                    value: ButtonResult.Cancel,
                    style: ResourceHelper.CancelButton,
                    isDefault: true),

                DialogActionHelper.CreateActionButton(
                    buttonText: Strings.Add,
                    value: ButtonResult.OK,
                    style: ResourceHelper.GetStyle("BusySecondaryButton"),
                    isDefault: null,
                    action: async () =>
                    {
                        // A quarantined row is restored from quarantine, overwriting any existing
                        // file and deleting the quarantine copy, instead of being allow-listed.
                        // Its FileQuarantine comes from the row's source threat or, failing that,
                        // from a lookup by path.
                        var addedKind = item.Action == ThreatAction.Quarantine
                            ? await _webProtectionService.RestoreQuarantineFile(
                                item.SourceThreat as FileQuarantine ?? FindQuarantineBySource(item.Path),
                                overwriteIfExists: true,
                                deleteAfterRestore: true)
                            : await AddDetectionToAllowListAsync(item);

                        // Telemetry and row updates happen only when an exclusion kind came back,
                        // and that kind is sent as the exclusion source type.
                        if (addedKind.HasValue)
                        {
                            var tagProperties = new List<KeyValuePair<string, string>>
                            {
                                new("module", "threat_protection"),
                                new("exclusion_source_type", addedKind.Value.ToString())
                            };

                            _telemetryService.RecordEvent(
                                "Exclusion Added",
                                tagProperties);

                            // Hides the Add button on the acted-on row right away, then lets the
                            // exclusion snapshot update any other rows that share its hash.
                            item.CanAdd = false;
                            RefreshAllowListState(item);
                        }

                        return addedKind.HasValue;
                    })
            };

            ReturnFocusToCloseButton = false;

            _dialogService.ShowExtendedDialog(
                Strings.MarkAsSafeFileDescription,
                Strings.MarkAsSafeFileNote,
                item.Path,
                actions,
                result =>
                {
                    // Focus goes back to the close button only after a confirmed Add; Cancel
                    // leaves focus where it is.
                    if (result?.Result == ButtonResult.OK)
                        ReturnFocusToCloseButton = true;
                });
        }
        catch (Exception ex)
        {
            // Covers failures while building or showing the confirmation dialog.
            _logger.LogWarning(ex, "Unable to mark scan detection as safe.");
        }

    }, item => item != null);

    public DelegateCommand RestoreFilesCommand => _restoreFilesCommand ??= new DelegateCommand(() =>
    {
        // The group id is read once and captured by the restore action below.
        var groupId = Scan?.BackupGroupId;

        if (string.IsNullOrEmpty(groupId))
        {
            _logger.LogWarning("Restore files requested but the report carries no backup group id - nothing to restore.");
            return;
        }

        try
        {
            // The process path is shown as the dialog's detail line; no close callback is passed.
            _dialogService.ShowExtendedDialog(
                Strings.RestoreImpactedFilesDescription,
                Strings.RestoreImpactedFilesNote,
                Scan?.ProcessPath,
                new List<DialogActionEx>
                {
                    DialogActionHelper.CreateActionButton(
                        buttonText: Strings.Cancel,
                        value: ButtonResult.Cancel,
                        style: ResourceHelper.CancelButton,
                        isDefault: true),

                    DialogActionHelper.CreateActionButton(
                        buttonText: Strings.Restore,
                        value: ButtonResult.OK,
                        style: ResourceHelper.GetStyle("BusySecondaryButton"),
                        isDefault: null,
                        action: async () =>
                        {
                            _logger.LogInformation("Restore confirmed for ransomware backup group {GroupId}.", groupId);

                            // Restores every file in the captured backup group; a failed result is
                            // logged and makes the action return false.
                            var restoreResult = await _threatProtectionService.RestoreRansomProtectBackupAsync(groupId);

                            if (!restoreResult.IsSuccess)
                            {
                                _logger.LogWarning(
                                    "Unable to restore ransomware backup group {GroupId}. Error - {Error}",
                                    groupId,
                                    restoreResult.ErrorMessage);

                                return false;
                            }

                            _logger.LogInformation("Restored ransomware backup group {GroupId}.", groupId);

                            // The Restore Files action does not come back for this report,
                            // which keeps the restore one-shot.
                            await UIHelper.RunOnDisplayThreadAsync(() => CanRestoreFiles = false);

                            return true;
                        })
                },
                null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to restore ransomware impacted files.");
        }
    });

    /// <summary>
    /// The dialog can always be closed.
    /// </summary>
    public bool CanCloseDialog() => true;

    /// <summary>
    /// Clears the shell busy state that OnDialogOpened set.
    /// </summary>
    public void OnDialogClosed() =>
        ShellViewModel.SetShellBusyState(false);

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Without a usable scan parameter, the report stays empty but the shell is still marked
        // busy until the dialog closes.
        if (parameters != null &&
            parameters.TryGetValue(ScanParameterKey, out DeviceScanItem? scan))
        {
            ApplyScan(scan);
        }

        ShellViewModel.SetShellBusyState(true);
    }

    /// <summary>
    /// Tries exclusion kinds in order (process path, file SHA-256, then file path) and returns the
    /// first one the service accepts, or null when every attempt fails. The process attempt runs
    /// for every scan type except AntiExploit and AdvancedActiveProtection.
    /// </summary>
    private async Task<Tpservices.ObjectKind?> AddDetectionToAllowListAsync(DeviceScanReportItem item)
    {
        // For AntiExploit and AdvancedActiveProtection scans, the process-path exclusion is
        // skipped and the hash or file exclusions are tried directly.
        if (Scan.ScanType != DeviceScanType.AntiExploit && Scan.ScanType != DeviceScanType.AdvancedActiveProtection ||
            Scan.ScanType == DeviceScanType.AntiRansomware)
        {
            if (await _webProtectionService.AddToAllowList(Tpservices.ObjectKind.Process, item.Path))
            {
                return Tpservices.ObjectKind.Process;
            }
        }

        if (!string.IsNullOrEmpty(item.FileHash))
        {
            // A malware source threat formats its own hash entry; otherwise one is built from the
            // path and the row's cached hash.
            var hashSource = item.SourceThreat is FileMalware malware
                ? malware.ToHashExclusionFormat()
                : item.Path.ToHashExclusionFormat(0, item.FileHash);

            if (await _webProtectionService.AddToAllowList(Tpservices.ObjectKind.FileSha256, hashSource))
            {
                return Tpservices.ObjectKind.FileSha256;
            }
        }

        // Last fallback: exclude the exact file path.
        if (await _webProtectionService.AddToAllowList(Tpservices.ObjectKind.File, item.Path))
        {
            return Tpservices.ObjectKind.File;
        }

        return null;
    }

    // Rows in this report were built at load time, so refresh their CanAdd state from the
    // current exclusion snapshot - otherwise every row that shares the added item's hash
    // keeps its Add button.
    private void RefreshAllowListState(DeviceScanReportItem addedItem)
    {
        // If the new exclusion is not yet in the service's snapshot, rows are left alone, since
        // refreshing them from an old snapshot would change nothing.
        if (!ExclusionHelper.IsExcluded(addedItem.Path, addedItem.FileHash, _webProtectionService.ExcludedThreats))
        {
            _logger.LogWarning(
                "Allow-list add for {path} is not visible in the exclusion list yet; rows sharing its hash keep their Add button until the report is reopened.",
                addedItem.Path);

            return;
        }

        // Every row rechecks itself against the same snapshot, so rows with the same hash or path
        // lose their Add button too.
        foreach (var item in _items)
        {
            item.RefreshAllowListState(_webProtectionService.ExcludedThreats);
        }
    }

    // A quarantined report row has no FileQuarantine payload of its own - look one up in
    // the protection snapshot by its source path.
    private FileQuarantine? FindQuarantineBySource(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return null;

        // The path match ignores case using the invariant culture, and the first quarantine entry
        // found wins.
        return _webProtectionService.QuarantinedFiles.FirstOrDefault(quarantine =>
            string.Equals(quarantine.Source, source, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Started without being awaited from ApplyScan; exceptions are logged here, and the flag is
    /// set on the display thread because the await may resume elsewhere.
    /// </summary>
    private async Task RefreshCanRestoreFilesAsync(string? groupId)
    {
        if (string.IsNullOrEmpty(groupId))
            return;

        try
        {
            var canRestore = await _threatProtectionService.HasRansomProtectBackupAsync(groupId);

            _logger.LogInformation(
                "Anti-Ransomware restore availability for group {GroupId}: canRestore={CanRestore}.",
                groupId,
                canRestore);

            await UIHelper.RunOnDisplayThreadAsync(() => CanRestoreFiles = canRestore);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to determine whether backup group {GroupId} is restorable.", groupId);
        }
    }

    /// <summary>
    /// Unknown scan types fall back to the device scan title.
    /// </summary>
    private string ResolveReportTitle(DeviceScanType type) =>
        type switch
        {
            DeviceScanType.DeviceScan              => Strings.DeviceScanReportTitle,
            DeviceScanType.ActiveProtectionScan    => Strings.ActiveProtectionReportTitle,
            DeviceScanType.AdvancedActiveProtection => Strings.AdvancedActiveProtectionReportTitle,
            DeviceScanType.AntiExploit             => Strings.AntiExploitReportTitle,
            DeviceScanType.AntiRansomware          => Strings.AntiRansomwareReportTitle,
            _                                      => Strings.DeviceScanReportTitle
        };

    /// <summary>
    /// Sets every report property from a scan; a null scan leaves the current state unchanged.
    /// </summary>
    private void ApplyScan(DeviceScanItem scan)
    {
        if (scan == null) return;

        Scan = scan;

        IsDetailReport             = scan.IsDetailReport;
        IsActiveProtectionReport   = scan.ScanType == DeviceScanType.ActiveProtectionScan;
        IsAntiRansomwareReport     = scan.ScanType == DeviceScanType.AntiRansomware;
        // Computed after IsActiveProtectionReport is set, because it reads that property.
        IsLabeledDetailReport      = scan.IsDetailReport && !IsActiveProtectionReport;
        ReportTitle                = ResolveReportTitle(scan.ScanType);

        // For example, "C:\\a\\b.tmp" or "B.TMP" shows the narration text, while "C:\\a\\b.exe"
        // shows "b.exe". A null process path gives no extension and an empty file name.
        var fileName = string.Equals(Path.GetExtension(scan.ProcessPath), TemporaryFileExtension, StringComparison.OrdinalIgnoreCase)
            ? Strings.TemporaryFileNarration
            : Path.GetFileName(scan.ProcessPath ?? string.Empty);

        DetectionFileName = fileName;

        WindowTitle = $"{Strings.ApplicationName} {Strings.ThreatProtectionPro} - {ResolveReportTitle(scan.ScanType)}";

        // Reset before the async backup check, so a newly applied scan does not show a stale
        // Restore button.
        CanRestoreFiles = false;

        if (IsAntiRansomwareReport)
        {
            _logger.LogInformation(
                "Anti-Ransomware report opened: reportId={ReportId}, backupGroupId={BackupGroupId}, impacted={ImpactedCount}.",
                scan.ReportId,
                scan.BackupGroupId,
                scan.FilesImpacted?.Count ?? 0);

            // The discard means the report opens without waiting for the backup check.
            _ = RefreshCanRestoreFilesAsync(scan.BackupGroupId);
        }

        // A scan with no blocked items still gets an empty collection, so later code can add rows
        // to it.
        _items = new ObservableCollection<DeviceScanReportItem>(scan.BlockedItems ?? Array.Empty<DeviceScanReportItem>());

        var cvs = new CollectionViewSource { Source = _items };
        // Search filtering and newest-first ordering by timestamp live on the view, so _items
        // keeps its original order.
        cvs.View.Filter = FilterItem;
        cvs.View.SortDescriptions.Add(new SortDescription(nameof(DeviceScanReportItem.Timestamp), ListSortDirection.Descending));

        ItemsSource = cvs;

        HasNoBlockedItems = _items?.Count == 0;

        UpdateResultFlags();

        // Only detail reports get the single summary item, built from the current exclusion and
        // quarantine snapshots.
        ActiveProtectionItem = IsDetailReport
            ? scan.ToActiveProtectionReportItem(_webProtectionService.ExcludedThreats, _webProtectionService.QuarantinedFiles)
            : null;

        // Only device scans with blocked items size the list to their count; every other case
        // reserves the maximum 410.
        EstimatedListHeight = scan.ScanType == DeviceScanType.DeviceScan && scan.BlockedCount > 0
            ? Math.Min(scan.BlockedCount * ListItemHeight, MaxReservedListHeight)
            : MaxReservedListHeight;

        // Detections are fetched only for device scans where the agent was available and a scan id
        // exists; other reports keep their inline rows.
        if (scan.ScanType == DeviceScanType.DeviceScan && !scan.IsAgentUnavailableFailure && !string.IsNullOrEmpty(scan.AgentScanId))
        {
            _ = LoadScanDetectionsAsync(scan.AgentScanId);
        }
    }

    /// <summary>
    /// Loading state changes happen on the display thread because bound properties are set here; on
    /// a failed or empty result, the inline rows stay and HasLoadError is raised.
    /// </summary>
    private async Task LoadScanDetectionsAsync(string scanId)
    {
        await UIHelper.RunOnDisplayThreadAsync(() =>
        {
            IsLoading = true;
            HasLoadError = false;
        });

        var result = await _threatProtectionService.GetScanDetectionsAsync(scanId);

        if (!result.IsSuccess || result.Data is null)
        {
            await UIHelper.RunOnDisplayThreadAsync(() =>
            {
                IsLoading = false;
                HasLoadError = true;
            });

            return;
        }

        // Threats that map to null are dropped before the rows are replaced.
        var mapped = result.Data
            .Select(ToReportItem)
            .Where(i => i != null)
            .ToArray();

        await UIHelper.RunOnDisplayThreadAsync(() =>
        {
            // Keep what the inline report already rendered if the detail load came back
            // empty - overwriting with nothing would only flip the list to its
            // "no blocked items" state right after the report opened.
            if (mapped.Length == 0 && Scan?.BlockedCount > 0)
            {
                IsLoading = false;
                HasLoadError = true;
                return;
            }

            // The collection is cleared and refilled in place so the existing CollectionViewSource
            // keeps tracking it.
            _items!.Clear();

            foreach (var item in mapped)
            {
                _items.Add(item);
            }

            // The scan's blocked count is synced to the loaded row count, so an empty result makes
            // it 0.
            if (Scan != null)
                Scan.BlockedCount = _items.Count;

            HasNoBlockedItems = _items.Count == 0;
            IsLoading = false;

            ItemsSource?.View?.Refresh();

            UpdateResultFlags();
        });
    }

    /// <summary>
    /// Maps a fetched threat to a report row; a null threat yields null, which the caller filters
    /// out.
    /// </summary>
    private DeviceScanReportItem? ToReportItem(IThreat threat)
    {
        if (threat == null)
            return null;

        var alreadyExcluded = threat.Contains(_webProtectionService.ExcludedThreats);
        // Rows on network paths, like already-excluded ones, get no Add button.
        var isNetworkPath = threat.Source.IsNetworkPath();

        return new DeviceScanReportItem
        {
            UniqueId = threat.UniqueId,
            Path = threat.Source,
            Timestamp = threat.Timestamp,
            Action = ResolveAction(threat),
            Threats = threat.Threats ?? Array.Empty<ThreatDescriptor>(),
            ReportId = threat.ReportId,

            // Seed the item's cached hash from the threat, so the mark-as-safe row can be
            // re-filtered from the snapshot later.
            FileHash = threat.GetSha256(),
            SourceThreat = threat,
            CanAdd = !alreadyExcluded && !isNetworkPath
        };
    }

    /// <summary>
    /// Quarantine and blocked-download threats map directly. Malware keeps the Allow, Deleted or
    /// Detect action and turns any other action into Allow, and every other threat type shows as
    /// Detect.
    /// </summary>
    private ThreatAction ResolveAction(IThreat threat)
    {
        return threat switch
        {
            FileQuarantine => ThreatAction.Quarantine,
            FileBlockedDownload => ThreatAction.BlockDownload,
            FileMalware malware => malware.Action switch
            {
                ThreatAction.Allow => ThreatAction.Allow,
                ThreatAction.Deleted => ThreatAction.Deleted,
                ThreatAction.Detect => ThreatAction.Detect,
                _ => ThreatAction.Allow
            },
            _ => ThreatAction.Detect
        };
    }

    /// <summary>
    /// With search text present, a row matches when its path, any threat name or category, or its
    /// displayed action text contains the text, ignoring case. An empty search shows every row.
    /// </summary>
    private bool FilterItem(object obj)
    {
        if (obj is not DeviceScanReportItem item) return false;
        if (string.IsNullOrEmpty(_searchText)) return true;

        var actionText = ActionTextConverter.Convert(item.Action, typeof(string), null, CultureInfo.CurrentCulture) as string;

        return item.Path?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true ||
               item.Threats?.Any(t =>
                   t?.Name?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true ||
                   t?.CategoryName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true) == true ||
               actionText?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true;
    }

    private void UpdateResultFlags()
    {
        // Before any scan is applied there is no view, so nothing counts as a search result.
        if (ItemsSource?.View == null)
        {
            HasSearchResults = false;
            return;
        }

        HasSearchResults = !ItemsSource.View.IsEmpty;
    }
}
