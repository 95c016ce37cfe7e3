/*
 * Keeps a sorted WPF list of device-scan rows. The list is rebuilt from the protection feed, then
 * changed by agent scan-activity events, by manual-scan start, stop and cancel events, and by
 * detection events. At most one row is tracked as running. EnsureInProgressItem creates that row
 * and FinalizeInProgressItem closes it, whether the end comes from the activity stream, the cancel
 * dialog or a Stopped event. A bounded set of ended ScanIds, a map of completions that arrived
 * before any row existed, and a cache of kinds reported when manual scans start together handle
 * the races between the agent stream and the start-scan dialog result. Telemetry is recorded when
 * a scan starts and again when each end event or cancellation finishes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Modules.ThreatProtection.Models;
using MELVINIX.Core.Modules.ThreatProtection.Service;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Constants;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.ThreatProtection;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Enums;
using UILib.Utils;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using static System.StringComparer;
using ActivityStatus = MELVINIX.ThreatProtection.Enums.ScanStatus;
using ScanType = MELVINIX.Core.Modules.ThreatProtection.Models.ScanType;
using ScanTypeEnum = MELVINIX.ThreatProtection.Enums.ScanType;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

/// <summary>
/// The agent-service handlers move to the display thread, through Dispatcher.InvokeAsync,
/// RunOnDisplayThread or UIThread subscriptions, before they touch Scans or the tracking fields
/// below.
/// </summary>
public class ThreatProtectionDeviceProtectionViewModel : BindableProperty
{
	// Terminal ScanIds (cancelled / reported-non-running); agent keeps re-reporting a cancelled scan
	private const int MaxTerminatedScanIds = 64;
	private readonly IDialogService _dialogService;
	private readonly ThreatProtectionService _threatProtection;
	private readonly WebProtectionService _webProtectionService;
	private readonly IEventAggregator _aggregator;
	private readonly ITelemetryService _telemetryService;
	private readonly ILogger _logger;
	private readonly AppSettingsManager _settingsManager;
	private readonly AntiVirusConflictChecker _antivirusConflictChecker;
	private DelegateCommand _scanNowCommand;
	private DelegateCommand<DeviceScanItem> _openFullScanReportCommand;

	private DelegateCommand<DeviceScanItem> _cancelScanCommand;

	/// <summary>
	/// The row currently shown as running, or null when none is. EnsureInProgressItem reuses it, so
	/// only one running row exists at a time.
	/// </summary>
	private DeviceScanItem _inProgressItem;
	/// <summary>
	/// Counts from the last real progress tick. FinalizeInProgressItem falls back on them when the
	/// end event carries zeros, and they are reset to 0 after every finalize.
	/// </summary>
	private int _activeScanLastScannedCount;
	private int _activeScanLastDetectedCount;
	/// <summary>
	/// ScanId of the last scheduled-folder lookup that was started, so that each tick of the same
	/// scan does not start another lookup.
	/// </summary>
	private string _scheduledFolderRefreshScanId;
	/// <summary>
	/// ScanId whose start telemetry was already recorded, so that repeated InProgress ticks for it
	/// record nothing more.
	/// </summary>
	private string _startedTelemetryScanId;
	/// <summary>
	/// Together with the queue below, this forms a bounded FIFO: the set gives case-insensitive
	/// lookup and the queue keeps the order for eviction.
	/// </summary>
	private readonly HashSet<string> _terminatedScanIds = new(OrdinalIgnoreCase);
	private readonly Queue<string> _terminatedScanIdOrder = new();
	/// <summary>
	/// End events that arrived while no row existed, keyed by ScanId. The dialog result callback
	/// consumes them, and a hydrate drops them once the feed contains that scan.
	/// </summary>
	private readonly Dictionary<string, ScanActivity> _orphanCompletions = new(OrdinalIgnoreCase);
	/// <summary>
	/// Kind and folder path from the manual Started event. They label rows for later ticks and are
	/// removed when the scan ends.
	/// </summary>
	private readonly Dictionary<string, (ScanType Kind, string FolderPath)> _pendingScanKinds = new(OrdinalIgnoreCase);

	/// <summary>
	/// Becomes true when EnsureInProgressItem creates the running row and false when
	/// FinalizeInProgressItem closes it.
	/// </summary>
	public bool IsScanInProgress
	{
		get => Get<bool>();
		private set => Set(value);
	}

	public bool ShowNotification { get => Get<bool>(); set => Set(value); }

	/// <summary>
	/// Mirrors the service flag and is one of the two conditions of ScanNowCommand.
	/// </summary>
	public bool IsSystemScanFeatureActive
	{
		get => Get<bool>();
		private set => Set(value);
	}

	public ObservableCollection<DeviceScanItem> Scans { get; }
	public CollectionViewSource ScansSource { get => Get<CollectionViewSource>(); private set => Set(value); }

	// The scan button waits while an antivirus conflict check is in flight.
	public bool IsAntivirusCheckInProgress
	{
		get => Get<bool>();
		private set => Set(value);
	}

	/// <summary>
	/// Created lazily. It runs the dialog flow without awaiting it and logs any failure. It can run
	/// only while the feature is active and no antivirus check is pending, and ObservesProperty
	/// re-evaluates this when either property changes.
	/// </summary>
	public DelegateCommand ScanNowCommand => _scanNowCommand ??= new DelegateCommand(
		() => UILib.Extensions.TaskExtensions.FireAndForgetSafeAsync(OpenStartScanDialogAsync(),
			ex => _logger.LogError(ex, "Failed to open the start-scan dialog.")),
		() => IsSystemScanFeatureActive && !IsAntivirusCheckInProgress
	).ObservesProperty(() => IsSystemScanFeatureActive)
		.ObservesProperty(() => IsAntivirusCheckInProgress);
	public DelegateCommand<DeviceScanItem> OpenFullScanReportCommand => _openFullScanReportCommand ??= new DelegateCommand<DeviceScanItem>(OpenFullScanReport);

	public DelegateCommand<DeviceScanItem> CancelScanCommand => _cancelScanCommand ??= new DelegateCommand<DeviceScanItem>(CancelScan);

	public ThreatProtectionDeviceProtectionViewModel(IDialogService dialogService, ThreatProtectionService threatProtection, WebProtectionService webProtectionService, IEventAggregator aggregator, ITelemetryService telemetryService, ILoggerProvider loggerProvider, AppSettingsManager settingsManager, AntiVirusConflictChecker antivirusConflictChecker)
	{
		Guard.Requires.NotNull(dialogService);
		Guard.Requires.NotNull(threatProtection);
		Guard.Requires.NotNull(webProtectionService);
		Guard.Requires.NotNull(aggregator);
		Guard.Requires.NotNull(telemetryService);
		Guard.Requires.NotNull(loggerProvider);
		Guard.Requires.NotNull(settingsManager);
		Guard.Requires.NotNull(antivirusConflictChecker);

		_dialogService = dialogService;
		_threatProtection = threatProtection;
		_webProtectionService = webProtectionService;
		_aggregator = aggregator;
		_telemetryService = telemetryService;
		_logger = loggerProvider.CreateLogger("ThreatProtectionDeviceProtectionViewModel");
		_settingsManager = settingsManager;
		_antivirusConflictChecker = antivirusConflictChecker;

		Scans = [];
		// The view sorts the rows, so inserting at index 0 elsewhere only adds a row; the sort
		// descriptions decide where it shows.
		ScansSource = new CollectionViewSource { Source = Scans };
		// In-progress rows float to the top; the rest stay most-recent first.
		ScansSource.View.SortDescriptions.Add(new SortDescription(nameof(DeviceScanItem.IsInProgress), ListSortDirection.Descending));
		ScansSource.View.SortDescriptions.Add(new SortDescription(nameof(DeviceScanItem.Timestamp), ListSortDirection.Descending));

		// Loads once now, then again on the UI thread each time the plain PubSubEvent is
		// published.
		HydrateScansFromFeed();
		_aggregator.GetEvent<PubSubEvent>().Subscribe(HydrateScansFromFeed, ThreadOption.UIThread);

		// Tuples of action, ScanId, UI kind and folder path. This class publishes them itself from
		// the start-scan and cancel flows, so it also receives its own events.
		_aggregator.GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>()
			.Subscribe(OnManualScanEvent, ThreadOption.UIThread);

		_threatProtection.ScanActivityReceived += OnScanProgressReceived;
		_threatProtection.SystemScanFeatureStatusChanged += OnSystemScanFeatureStatusChanged;
		// Initial value. Later changes arrive through OnSystemScanFeatureStatusChanged.
		IsSystemScanFeatureActive = _threatProtection.IsSystemScanFeatureActive;

		_threatProtection.FileQuarantined += OnFileQuarantined;
		_threatProtection.AtcDetected += OnAtcDetected;
		_threatProtection.ExploitDetected += OnExploitDetected;
		_threatProtection.RansomwareDetected += OnRansomwareDetected;
		_threatProtection.FileMalwareDetected += OnFileMalwareDetected;
	}

	/// <summary>
	/// Replaces every finished row with the feed while keeping the running row. For example, a
	/// finished row with AgentScanId "A" and BlockedCount 3 stays at 3 when the feed lists "A" with
	/// 0. The match ignores case.
	/// </summary>
	private void HydrateScansFromFeed()
	{
		var feed = _webProtectionService.GetDeviceProtectionFeed();
		// Preserve BlockedCount across the rebuild: the feed may report zero for scans already counted here.
		var blockedCountCache = new Dictionary<string, int>(OrdinalIgnoreCase);
		foreach (var existing in Scans)
		{
			if (!existing.IsInProgress && existing.BlockedCount > 0 && !string.IsNullOrEmpty(existing.AgentScanId))
			{
				blockedCountCache[existing.AgentScanId] = existing.BlockedCount;
			}
		}

		// Iterates backwards so that RemoveAt does not shift rows that have not been checked yet.
		for (var i = Scans.Count - 1; i >= 0; i--)
		{
			if (!Scans[i].IsInProgress)
			{
				Scans.RemoveAt(i);
			}
		}

		foreach (var scan in feed)
		{
			if (scan.BlockedCount == 0 && !string.IsNullOrEmpty(scan.AgentScanId) && blockedCountCache.TryGetValue(scan.AgentScanId, out var cachedBlocked))
			{
				scan.BlockedCount = cachedBlocked;
			}

			Scans.Add(scan);
			// Once a row for this ScanId comes from the feed, any parked orphan is dropped. The
			// dialog callback then finds the feed row and relabels it instead of inserting a
			// duplicate.
			if (!string.IsNullOrEmpty(scan.AgentScanId)) { _orphanCompletions.Remove(scan.AgentScanId); }
		}
	}

	private void OnSystemScanFeatureStatusChanged(bool isActive)
	{
		// The status event may arrive off the UI thread. Setting the property also makes
		// ScanNowCommand re-evaluate.
		UIHelper.RunOnDisplayThread(() => IsSystemScanFeatureActive = isActive);
	}

	/// <summary>
	/// Handles each agent activity on the dispatcher in a fixed order. Events for ended ScanIds are
	/// dropped. Skipped builds a finished row directly. InProgress records start telemetry once. An
	/// empty Completed pulse is ignored while a row exists. Completed, Failed and Stopped finalize
	/// the row or park an orphan. Every other status creates or updates the running row.
	/// </summary>
	private void OnScanProgressReceived(ScanActivity progress)
	{
		if (progress is null) { return; }

		// InvokeAsync, not Send: the agent posts a scan begin/finish pair back to back, so Send
		// would complete the in-progress row in the same dispatcher turn it was inserted.
		Application.Current?.Dispatcher.InvokeAsync(() =>
		{
			// Any ScanId remembered as ended, whether by cancellation or by an end event, is
			// ignored from then on.
			if (!string.IsNullOrEmpty(progress.ScanId) && _terminatedScanIds.Contains(progress.ScanId))
			{
				return; // the agent can keep reporting a scan after it was cancelled
			}

			if (progress.Status == ActivityStatus.Skipped)
			{
				if (string.IsNullOrEmpty(progress.ScanId))
				{
					_logger.LogWarning("Skipped scan activity carried no scan id; leaving the row to the next scan-history hydrate.");
					return;
				}

				// Terminal: a trailing running tick must not resurrect the row. No telemetry.
				RememberTerminatedScan(progress.ScanId);

				// Cast to nullable so that BuildCompletedItem adds a kind tag. The folder path is
				// looked up only for Folder scans.
				var kind = (ScanType?)MapAgentScanKind(progress.Kind);
				var folderPath = kind == ScanType.Folder
					? _webProtectionService.ResolveScheduledFolderPath(progress.ScanId)
					: null;
				Scans.Insert(0, BuildCompletedItem(progress, progress.Type, kind, folderPath));
				return;
			}

			if (progress.Status == ActivityStatus.InProgress)
			{
				// After the telemetry, InProgress also falls through to the row-update branch
				// below.
				var startedAlready = !string.IsNullOrEmpty(progress.ScanId)
					&& string.Equals(_startedTelemetryScanId, progress.ScanId, StringComparison.OrdinalIgnoreCase);

				if (!startedAlready)
				{
					List<KeyValuePair<string, string>> tags =
					[
						new("module", "threat_protection"),
						new("scan_type", progress.Type.ToString()),
						new("scan_kind", progress.Kind.ToString())
					];
					_telemetryService.RecordEvent(TelemetryConstants.Events.ScanStarted, tags, null, TelemetryLevel.Product);
					_startedTelemetryScanId = progress.ScanId;
				}
			}
			// For example, Completed with 0 percent and 0 scanned is ignored while a row exists.
			// If there is no row, the same event falls through and is handled as an end.
			var completionPulseOverValidRow = progress.Status == ActivityStatus.Completed
				&& progress.ScanPercent == 0
				&& progress.ScannedCount == 0
				&& _inProgressItem is not null;
			if (completionPulseOverValidRow)
			{
				return; // empty Finished pulse; let the next real event terminate the row
			}

			if (progress.Status == ActivityStatus.Completed || progress.Status == ActivityStatus.Failed || progress.Status == ActivityStatus.Stopped)
			{
				// Remembered before finalizing, so that any trailing tick for this scan is
				// dropped.
				RememberTerminatedScan(progress.ScanId);
				// Returns false when there is no row, or when the row belongs to a different
				// ScanId.
				var completed = TryCompleteInProgressItem(progress, out var completedItem);
				_activeScanLastScannedCount = 0;
				_activeScanLastDetectedCount = 0;
				if (!string.IsNullOrEmpty(progress.ScanId)) { _pendingScanKinds.Remove(progress.ScanId); }
				if (completed)
				{
					// Prefers the row's counts, which FinalizeInProgressItem has already merged
					// with the last tick.
					RecordScanCompletedTelemetry(progress, completedItem?.Kind, completedItem?.ScannedCount ?? progress.ScannedCount, completedItem?.BlockedCount ?? progress.DetectedCount);
				}
				else
				{
					// No row yet: the scan ended before its start was seen. Lets the deferred Manual start finalize the row by ScanId.
					RecordScanCompletedTelemetry(progress, null, progress.ScannedCount, progress.DetectedCount);
					if (!string.IsNullOrEmpty(progress.ScanId))
					{
						_orphanCompletions[progress.ScanId] = progress;
					}
				}
			}
			else
			{
				// Seed Kind from pending cache; if path unknown, refresh scheduled row so friendly folder name renders.
				var uiKind = ScanType.Quick;
				string folderPath = null;
				// The pending cache wins over the agent kind because only the Started event
				// carries a manual folder path.
				if (!string.IsNullOrEmpty(progress.ScanId) && _pendingScanKinds.TryGetValue(progress.ScanId, out var pending))
				{
					uiKind = pending.Kind;
					folderPath = pending.FolderPath;
				}
				else
				{
					uiKind = MapAgentScanKind(progress.Kind);
					// The agent gives no folder path, so it is looked up only for scheduled folder
					// scans.
					if (uiKind == ScanType.Folder && progress.Type == ScanTypeEnum.Scheduled)
					{
						folderPath = _webProtectionService.ResolveScheduledFolderPath(progress.ScanId);
					}
				}

				// EnsureInProgressItem uses kind and folder only when it creates a row. An
				// existing row keeps its labels and only its InProgressType is updated.
				var inProgressItem = EnsureInProgressItem(progress.Type, uiKind, folderPath);
				inProgressItem.ScannedCount = progress.ScannedCount;
				if (!string.IsNullOrEmpty(progress.ScanId))
				{
					inProgressItem.AgentScanId = progress.ScanId;
				}

				if (uiKind == ScanType.Folder && progress.Type == ScanTypeEnum.Scheduled && string.IsNullOrEmpty(folderPath))
				{
					// Starts at most one background lookup per ScanId, and it retags the row when
					// the path resolves.
					TryRefreshScheduledFolderName(progress.ScanId);
				}

				// Require a progress tick before remembering counts.
				if (progress.ScannedCount > 0 || progress.ScanPercent > 0)
				{
					_activeScanLastScannedCount = progress.ScannedCount;
					_activeScanLastDetectedCount = progress.DetectedCount;
				}
			}
		});
	}

	/// <summary>Manual scan lifecycle events from the start-scan and cancel flows.</summary>
	private void OnManualScanEvent((ManualScanAction Action, string ScanId, ScanType ScanType, string FolderPath) info)
	{
		// IntentMarked and IntentWithdrawn are ignored here.
		if (info.Action == ManualScanAction.Stopped)
		{
			StopInProgressScanFromCancel(info.ScanId);
		}
		else if (info.Action == ManualScanAction.Started && !string.IsNullOrEmpty(info.ScanId))
		{
			// Stored even when no row exists yet, so that later ticks for this ScanId pick up the
			// manual kind and folder.
			_pendingScanKinds[info.ScanId] = (info.ScanType, info.FolderPath);
			// EnsureInProgressItem may have created the row before this event, relabel it now.
			if (_inProgressItem != null && string.Equals(_inProgressItem.AgentScanId, info.ScanId, StringComparison.OrdinalIgnoreCase))
			{
				_inProgressItem.Kind = info.ScanType;
				_inProgressItem.Tags = BuildInProgressTags(ScanTypeEnum.Manual, info.ScanType, info.FolderPath);
			}
		}
	}

	// Marks the ScanId terminated even if there is no row, then finalizes the row keyed by AgentScanId.
	private void StopInProgressScanFromCancel(string scanId)
	{
		if (string.IsNullOrEmpty(scanId)) { return; }

		RememberTerminatedScan(scanId);
		if (!FinalizeInProgressItem(scanId, 0, 0, ScanHistoryStatus.Stopped, out var completedItem))
		{
			return; // no row for this scan, nothing more to do
		}
		_activeScanLastScannedCount = 0;
		_activeScanLastDetectedCount = 0;
		if (!string.IsNullOrEmpty(scanId)) { _pendingScanKinds.Remove(scanId); }
		RecordScanCompletedTelemetry(completedItem.InProgressType, agentKind: null, status: ActivityStatus.Stopped,
			uiKindFallback: completedItem.Kind, scannedCount: completedItem.ScannedCount, blockedCount: completedItem.BlockedCount);
	}

	// Remember a cancelled ScanId so a lagging agent status cannot recreate a zombie row; bounded, evicts oldest.
	private void RememberTerminatedScan(string scanId)
	{
		if (string.IsNullOrEmpty(scanId) || !_terminatedScanIds.Add(scanId)) { return; }
		_terminatedScanIdOrder.Enqueue(scanId);
		if (_terminatedScanIdOrder.Count > MaxTerminatedScanIds)
		{
			_terminatedScanIds.Remove(_terminatedScanIdOrder.Dequeue());
		}
	}

	/// <summary>
	/// The "in-progress" placeholder UniqueId stays until FinalizeInProgressItem replaces it with
	/// the ScanId. Timestamp is local time.
	/// </summary>
	private DeviceScanItem EnsureInProgressItem(ScanTypeEnum type, ScanType kind = ScanType.Quick, string folderPath = null)
	{
		if (_inProgressItem is null)
		{
			_inProgressItem = new DeviceScanItem
			{
				UniqueId = "in-progress",
				TitleKey = "DeviceScan",
				Timestamp = DateTime.Now,
				ScanType = DeviceScanType.DeviceScan,
				Kind = kind,
				Tags = BuildInProgressTags(type, kind, folderPath),
				HasReport = false,
				IsInProgress = true,
				InProgressType = type
			};
			Scans.Insert(0, _inProgressItem);
			IsScanInProgress = true;
		}
		else if (_inProgressItem.InProgressType != type)
		{
			_inProgressItem.InProgressType = type;
		}

		return _inProgressItem;
	}

	// Async lookup for the scheduled scan's folder name, which is not part of the scan status.
	// ScanId guard so a late completion for a prior scheduled scan does not retag a newer row.
	private void TryRefreshScheduledFolderName(string scanId)
	{
		// Only the last ScanId is remembered: a repeat of it is skipped, and a different ScanId
		// replaces it.
		if (string.IsNullOrEmpty(scanId) || string.Equals(_scheduledFolderRefreshScanId, scanId, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		_scheduledFolderRefreshScanId = scanId;

		_ = Task.Run(async () =>
		{
			try
			{
				// Continues off the UI thread. Scans is touched only inside the
				// RunOnDisplayThreadAsync callback.
				await _webProtectionService.RefreshScheduledScanInfoAsync().ConfigureAwait(false);
				var folderPath = _webProtectionService.ResolveScheduledFolderPath(scanId);
				if (string.IsNullOrEmpty(folderPath))
				{
					return; // no matching spec, leave row as-is
				}

				await UIHelper.RunOnDisplayThreadAsync(() =>
				{
					// Match by AgentScanId so only this scan's row is retagged.
					var row = Scans.FirstOrDefault(s => string.Equals(s.AgentScanId, scanId, StringComparison.OrdinalIgnoreCase));
					if (row is not null)
					{
						row.Kind = ScanType.Folder;
						row.Tags = BuildInProgressTags(ScanTypeEnum.Scheduled, ScanType.Folder, folderPath);
					}
				});
			}
			catch (Exception ex)
			{
				// A failure is logged and goes no further, and the row keeps its current tags.
				_logger.LogWarning(ex, "Failed to refresh scheduled scan folder name for ScanId='{ScanId}'.", scanId);
			}
		});
	}

	/// <summary>
	/// Full maps to Full and Custom maps to Folder; every other agent kind maps to Quick.
	/// </summary>
	private ScanType MapAgentScanKind(ScanKind kind) => kind switch
	{
		ScanKind.Full => ScanType.Full,
		ScanKind.Custom => ScanType.Folder,
		_ => ScanType.Quick
	};

	/// <summary>
	/// Also used for finished rows. Scheduled gives a Scheduled origin tag and every other origin
	/// gives Manual. A null kind yields only the origin tag.
	/// </summary>
	private DeviceScanTag[] BuildInProgressTags(ScanTypeEnum origin, ScanType? kind, string folderPath)
	{
		var origin_tag = origin == ScanTypeEnum.Scheduled
			? new DeviceScanTag(ScanType.Scheduled, null)
			: new DeviceScanTag(ScanType.Manual, null);
		if (kind is null)
		{
			return [origin_tag];
		}

		// Folder targets show the last path segment after trailing separators are trimmed, so
		// "C:\Data\Reports\" becomes "Reports". A null or empty path is passed through unchanged.
		var target = string.IsNullOrEmpty(folderPath)
			? folderPath
			: Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		var kind_tag = kind.Value == ScanType.Folder
			? new DeviceScanTag(ScanType.Folder, target)
			: new DeviceScanTag(kind.Value, null);
		return [origin_tag, kind_tag];
	}

	// cancellation support
	private void CancelScan(DeviceScanItem scanItem)
	{
		// Only running rows can be cancelled. Null or finished rows return silently.
		if (scanItem is not { IsInProgress: true }) { return; }

		// Read once, when the cancel is requested, so the confirmed action stops this scan even if
		// the row changes later.
		var scanId = scanItem.AgentScanId;
		var title = scanItem.InProgressType == ScanTypeEnum.Scheduled
			? Strings.CancelScheduledScanTitle
			: Strings.CancelManualScanTitle;

		// No is the default button, so the dialog's default choice leaves the scan running.
		List<DialogActionEx> actions =
		[
			CyviNor.Utils.DialogActionHelper.CreateActionButton(
				Strings.No,
				ButtonResult.No,
				ResourceHelper.CancelButton,
				isDefault: true)
		];
		actions.Add(CyviNor.Utils.DialogActionHelper.CreateActionButton(
			Strings.Yes,
			ButtonResult.Yes,
			ResourceHelper.GetStyle("BusySecondaryButton"),
			action: async () =>
			{
				// If this returns false nothing is finalized, and the row stays until the agent
				// reports an end.
				var cancelled = await _webProtectionService.StopScanAsync(scanId);
				if (cancelled)
				{
					// Finalize the row right away; the agent may not report the cancellation.
					StopInProgressScanFromCancel(scanId);
					// Notify other listeners that the scan was stopped.
					_aggregator.GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>()
						.Publish((ManualScanAction.Stopped, scanId, ScanType.None, null));
				}
				// The result goes back to the dialog helper that runs this action.
				return cancelled;
			}));

		_dialogService.ShowExtendedDialog(
			title,
			Strings.CancelManualScanMessage,
			string.Empty,
			actions);
	}

	// Labels over both vocabularies (ScanTypeEnum is agent-side).
	private void RecordScanCompletedTelemetry(
		ScanActivity progress,
		ScanType? uiKindFallback,
		int scannedCount,
		int blockedCount)
		=> RecordScanCompletedTelemetry(progress.Type, progress.Kind, progress.Status, uiKindFallback, scannedCount, blockedCount);

	/// <summary>
	/// The kind label uses the agent kind name first. Without one it uses the UI kind mapped
	/// through ScanKindMapper, and otherwise the localized Unknown string.
	/// </summary>
	private void RecordScanCompletedTelemetry(
		ScanTypeEnum scanType,
		ScanKind? agentKind,
		ActivityStatus status,
		ScanType? uiKindFallback,
		int scannedCount,
		int blockedCount)
	{
		// Without an agent kind, fall back to the row's UI kind; else unknown.
		var kindLabel = agentKind?.ToString()
			?? (uiKindFallback is { } uiKind
				? ScanKindMapper.MapClientScanTypeToScanKind(uiKind).ToString()
				: Strings.Unknown);

		List<KeyValuePair<string, string>> tags =
		[
			new("module", "threat_protection"),
			new("scan_type", scanType.ToString()),
			new("scan_kind", kindLabel),
			new("scan_status", status.ToString())
		];
		// Sends both counts as Count measurements under the ScanCompleted event in the
		// "performance" category.
		_telemetryService.RecordMultipleMeasurements(
			TelemetryConstants.Events.ScanCompleted,
			new Dictionary<string, double>
			{
				["threats_detected"] = blockedCount,
				["files_scanned"] = scannedCount
			},
			TelemetryMeasurementUnit.Count,
			tags,
			null,
			"performance");
	}

	private bool TryCompleteInProgressItem(ScanActivity progress, out DeviceScanItem completedItem)
	{
		// Converts the agent status into a history status, then runs the same finalization that
		// cancellation uses.
		var terminalStatus = progress.Status.ToHistoryStatus();
		return FinalizeInProgressItem(progress.ScanId, progress.ScannedCount, progress.DetectedCount, terminalStatus, out completedItem);
	}

	// Centralized finalization, same work whether terminal status arrived via activity stream or StopScanAsync RPC.
	private bool FinalizeInProgressItem(string scanId, int eventScannedCount, int eventDetectedCount, ScanHistoryStatus terminalStatus, out DeviceScanItem completedItem)
	{
		// Returns false, leaving the row untouched, when no row is running or the row belongs to
		// another scan. A blank ScanId on either side matches any row.
		completedItem = null;
		if (_inProgressItem is null) { return false; }

		// Guard: only finalize the row that belongs to the caller's scan.
		if (!string.IsNullOrEmpty(scanId) && !string.IsNullOrEmpty(_inProgressItem.AgentScanId)
			&& !string.Equals(scanId, _inProgressItem.AgentScanId, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// Takes the largest of the three counts. For example, an event count of 0, a last tick of
		// 800 and a row count of 750 give 800.
		_inProgressItem.ScannedCount = Math.Max(Math.Max(eventScannedCount, _activeScanLastScannedCount), _inProgressItem.ScannedCount);
		// Uses the event's detected count only when it is above 0, and otherwise the last tick's
		// count. For example, an event count of 0 with a last tick of 3 gives 3. The row's own
		// BlockedCount is overwritten either way.
		_inProgressItem.BlockedCount = eventDetectedCount > 0 ? eventDetectedCount : _activeScanLastDetectedCount;
		_inProgressItem.EndTimestamp = DateTime.Now;
		_inProgressItem.Status = terminalStatus;
		_inProgressItem.HasReport = true;
		_inProgressItem.IsAgentUnavailableFailure = terminalStatus == ScanHistoryStatus.Failed;
		// An empty ScanId keeps the existing ids. Otherwise the placeholder UniqueId becomes the
		// ScanId.
		var finalId = string.IsNullOrEmpty(scanId) ? null : scanId;
		_inProgressItem.UniqueId = finalId ?? _inProgressItem.UniqueId;
		_inProgressItem.AgentScanId = finalId ?? _inProgressItem.AgentScanId;
		_inProgressItem.IsInProgress = false;
		completedItem = _inProgressItem;
		// Cleared so that the next EnsureInProgressItem creates a fresh row instead of reviving
		// this one.
		_inProgressItem = null;
		IsScanInProgress = false;
		return true;
	}

	/// <summary>
	/// A null detection gives a null item, which AddScanRow ignores.
	/// </summary>
	private void OnAtcDetected(AtcDetection detection) => AddScanRow(detection?.ToDeviceScanItem());

	private void OnExploitDetected(Exploit detection) => AddScanRow(detection?.ToDeviceScanItem());
	private void OnRansomwareDetected(Ransomware detection) => AddScanRow(detection?.ToDeviceScanItem(_logger));

	private void OnFileMalwareDetected(FileMalware malware)
	{
		if (malware?.IsActiveProtection != true) { return; } // only active-protection detections add a row
		AddScanRow(malware.ToDeviceScanItem());
	}

	// Only on-access quarantines add a row.
	private void OnFileQuarantined(FileQuarantine quarantine)
	{
		if (quarantine?.IsOnAccessQuarantine != true) { return; }
		AddScanRow(quarantine.ToDeviceScanItem());
	}

	/// <summary>
	/// Inserts on the display thread because detection events may come from other threads. A null
	/// item is ignored.
	/// </summary>
	private void AddScanRow(DeviceScanItem item)
	{
		if (item is null) { return; }
		UIHelper.RunOnDisplayThread(() =>
		{
			Scans.Insert(0, item);
		});
	}

	/// <summary>
	/// Builds a finished row for Skipped activities and for orphan recovery. EndTimestamp stays
	/// null only if the mapped status is Running. A null kind falls back to the enum default, and
	/// the tags then carry only the origin.
	/// </summary>
	private DeviceScanItem BuildCompletedItem(ScanActivity progress, ScanTypeEnum origin, ScanType? kind, string folderPath)
	{
		var status = progress.Status.ToHistoryStatus();

		var completedItem = new DeviceScanItem
		{
			UniqueId = progress.ScanId,
			AgentScanId = progress.ScanId,
			TitleKey = "DeviceScan",
			Timestamp = progress.Timestamp,
			EndTimestamp = status == ScanHistoryStatus.Running ? null : progress.Timestamp,
			Status = status,
			ScanType = DeviceScanType.DeviceScan,
			Kind = kind.GetValueOrDefault(),
			Tags = BuildInProgressTags(origin, kind, folderPath),
			ScannedCount = progress.ScannedCount,
			BlockedCount = progress.DetectedCount,
			HasReport = status.SupportsReport(),
			IsAgentUnavailableFailure = progress.Status == ActivityStatus.Failed,
			IsInProgress = false
		};

		return completedItem;
	}

	private async Task<bool> ConfirmAvConflictAsync()
	{
		// Keeps ScanNowCommand disabled during the check. The finally clears the flag even if
		// ConfirmAsync throws.
		IsAntivirusCheckInProgress = true;
		try { return await _antivirusConflictChecker.ConfirmAsync(); }
		finally { IsAntivirusCheckInProgress = false; }
	}

	/// <summary>
	/// Confirms there is no antivirus conflict, publishes IntentMarked and shows the dialog.
	/// Closing without OK publishes IntentWithdrawn. On OK it publishes Started, which
	/// OnManualScanEvent uses to cache the kind, and then reconciles the result with orphans,
	/// existing rows and ended ScanIds before creating a running row.
	/// </summary>
	private async Task OpenStartScanDialogAsync()
	{
		if (!await ConfirmAvConflictAsync())
		{
			return;
		}

		var parameters = new DialogParameters { { "Mode", AddScheduledScanDialogMode.StartScan } };
		_aggregator.GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>().Publish((ManualScanAction.IntentMarked, null, ScanType.None, null));
		_dialogService.ShowDialog("AddScheduledScanDialogView", parameters, result =>
		{
			if (result is null || result.Result != ButtonResult.OK)
			{
				_aggregator.GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>().Publish((ManualScanAction.IntentWithdrawn, null, ScanType.None, null)); // closed without starting
				return; // cancelled
			}

			// Quick is used when the dialog returns no parameters or no ScanType.
			var scanType = ScanType.Quick;
			string startedFolderPath = null;
			string scanId = null;
			if (result.Parameters is not null)
			{
				if (result.Parameters.TryGetValue<ScanType>("ScanType", out var parsed))
				{
					scanType = parsed;
				}

				startedFolderPath = result.Parameters.GetValue<string>("StartedScanFolderPath");
				scanId = result.Parameters.GetValue<string>("ScanId");
			}

			// OnManualScanEvent ignores a Started event whose ScanId is null or empty, so such a
			// scan gets no pending-kind entry.
			_aggregator.GetEvent<PubSubEvent<(ManualScanAction, string, ScanType, string)>>().Publish((ManualScanAction.Started, scanId, scanType, startedFolderPath));

			// Orphan recovery: the activity stream finished the scan before this result arrived; finalize immediately.
			if (!string.IsNullOrEmpty(scanId))
			{
				if (_orphanCompletions.Remove(scanId, out var orphan))
				{
					// The scan ended before its result came back, so a finished row is built with
					// Manual origin and the kind chosen in the dialog.
					Scans.Insert(0, BuildCompletedItem(orphan, ScanTypeEnum.Manual, scanType, startedFolderPath));
					return;
				}

				// A row already owns this ScanId: relabel it instead of creating another.
				foreach (var existing in Scans)
				{
					if (string.Equals(existing.AgentScanId, scanId, StringComparison.OrdinalIgnoreCase))
					{
						existing.Kind = scanType;
						existing.Tags = BuildInProgressTags(ScanTypeEnum.Manual, scanType, startedFolderPath);
						return;
					}
				}

				// The scan already ended: do not create an in-progress row for it.
				if (_terminatedScanIds.Contains(scanId))
				{
					return;
				}
			}

			// A missing ScanId still creates a running row, labelled Manual.
			var item = EnsureInProgressItem(ScanTypeEnum.Manual, scanType, startedFolderPath);
			// Set again because EnsureInProgressItem leaves the labels of an existing row
			// unchanged.
			item.Kind = scanType;
			item.Tags = BuildInProgressTags(ScanTypeEnum.Manual, scanType, startedFolderPath);
			if (!string.IsNullOrEmpty(scanId))
			{
				item.AgentScanId = scanId;
			}
		});
	}

	private void OpenFullScanReport(DeviceScanItem scan)
	{
		// A null row is ignored. The dialog result is discarded.
		if (scan is null) { return; }

		var parameters = new DialogParameters { { "Scan", scan } };

		_dialogService.ShowDialog("DeviceScanReportView", parameters, _ => { });
	}
}
