/*
 * Keeps per-day threat-protection scan counts in memory, keyed by UTC date strings, and sends each
 * finished day to telemetry once. Start subscribes to three events: a Prism event that bulk-loads
 * history from the web protection service's scan report, that service's daily count updates, which
 * overwrite today's entry, and its day-change signal. Loads, day-change signals and crossings of
 * UTC midnight queue SendUnsentCompleteDaysAsync on the thread pool. That method picks the stored
 * days after the persisted LastTelemetrySentDate, leaving out today, sends them oldest first and
 * saves the last day sent. _lockObject guards the dictionary and _lastProcessedDate, and _sendLock
 * lets only one send pass run at a time.
 */
using MELVINIX.Core.Model;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tpservices;
using UILib.Utils;
using static Tpservices.ActivityEvent.Types;

namespace MELVINIX.Core.Services.Telemetry
{
	public class ThreatProtectionDailyTelemetryService : IDisposable
	{
		/// <summary>
		/// Used for dictionary keys, for today's key and for the persisted last-sent date, so all
		/// three compare as equal strings; zero-padded year-month-day strings also sort in date
		/// order as plain strings.
		/// </summary>
		private const string DateFormat = "yyyy-MM-dd";
		/// <summary>
		/// Pause after each day is sent, including the last one, before the pass moves on.
		/// </summary>
		private const int DelayBetweenDaysMs = 500;

		readonly ILogger _logger;
		readonly ITelemetryService _telemetryService;
		readonly WebProtectionService _webProtectionService;
		readonly IEventAggregator _aggregator;
		readonly AppSettingsManager _appSettingsManager;

		/// <summary>
		/// UTC date of the last load or count update; OnDailyScanCountsUpdated compares it with
		/// today to spot a crossed day boundary. It stays null until the first load or update, so
		/// no boundary is seen before then.
		/// </summary>
		private string? _lastProcessedDate;
		private bool _disposed;
		private readonly object _lockObject = new();
		/// <summary>
		/// Single-entry semaphore so overlapping triggers run send passes one after another; two
		/// passes at once could read the same LastTelemetrySentDate and send the same day twice.
		/// </summary>
		private readonly SemaphoreSlim _sendLock = new(1, 1);
		/// <summary>
		/// One statistics entry per UTC date string; it is read and written only under _lockObject.
		/// </summary>
		private readonly Dictionary<string, DailyScanStatistics> _historicalStats = [];

		public ThreatProtectionDailyTelemetryService(
			ITelemetryService telemetryService,
			WebProtectionService webProtectionService,
			IEventAggregator aggregator,
			AppSettingsManager appSettingsManager,
			ILoggerProvider loggerProvider)
		{
			// Each guard runs before any field is assigned, so a null argument stops construction
			// before any state is set.
			Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
			Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
			Guard.Requires.NotNull(aggregator, nameof(aggregator));
			Guard.Requires.NotNull(appSettingsManager, nameof(appSettingsManager));
			Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

			_telemetryService = telemetryService;
			_webProtectionService = webProtectionService;
			_aggregator = aggregator;
			_appSettingsManager = appSettingsManager;
			_logger = loggerProvider.CreateLogger("ThreatProtectionDailyTelemetryService");
		}

		/// <summary>
		/// Until this runs, no event is handled and nothing is collected or sent; the log line only
		/// reports the persisted last-sent date.
		/// </summary>
		public void Start()
		{
			SubscribeToEvents();
			_logger.LogInformation("ThreatProtectionDailyTelemetryService started. LastSentDate: {LastSentDate}",
				_appSettingsManager.Settings.ThreatProtection.LastTelemetrySentDate ?? "None");
		}

		/// <summary>
		/// The _disposed flag makes a second call do nothing. A send pass already queued on the
		/// thread pool is not waited for.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
				return;

			UnsubscribeFromEvents();
			_disposed = true;
		}

		/// <summary>
		/// Uses UTC, so "today" and day boundaries follow UTC midnight, not the local clock.
		/// </summary>
		private static string GetTodayDateString()
		{
			return DateTime.UtcNow.ToString(DateFormat);
		}

		private void SubscribeToEvents()
		{
			// The non-generic PubSubEvent handler is dispatched on a background thread, so
			// OnScanStatsLoaded runs off the publisher's thread and can overlap count updates;
			// hence the lock inside it.
			_aggregator.GetEvent<PubSubEvent>().Subscribe(OnScanStatsLoaded, ThreadOption.BackgroundThread);
			_webProtectionService.DailyScanCountsUpdated += OnDailyScanCountsUpdated;
			_webProtectionService.DayChanged += OnDayChanged;
		}

		private void UnsubscribeFromEvents()
		{
			_aggregator.GetEvent<PubSubEvent>().Unsubscribe(OnScanStatsLoaded);
			_webProtectionService.DailyScanCountsUpdated -= OnDailyScanCountsUpdated;
			_webProtectionService.DayChanged -= OnDayChanged;
		}

		private void OnScanStatsLoaded()
		{
			var report = _webProtectionService.ScanReport;
			if (report?.Report == null)
			{
				_logger.LogWarning("OnScanStatsLoaded: Invalid summary report. Cannot load historical statistics.");
				return;
			}

			try
			{
				lock (_lockObject)
				{
					// Clearing replaces everything held, including a today entry built from
					// earlier count updates, with what the report says.
					_historicalStats.Clear();
					_logger.LogInformation("Loading {Count} days of historical statistics from agent", report.Report.Count);

					foreach (var dayReport in report.Report)
					{
						// The report date goes through Activity.ToLocalDateTime and then
						// ToUniversalTime, so its key uses the same UTC form as
						// GetTodayDateString.
						var date = Activity.ToLocalDateTime(dayReport.Date).ToUniversalTime();
						var dateString = date.ToString(DateFormat);

						// Several day reports can map to one date, for example one per observer
						// kind, so they merge into one shared entry instead of replacing each
						// other.
						if (!_historicalStats.TryGetValue(dateString, out var stats))
						{
							stats = new DailyScanStatistics(dateString);
							_historicalStats[dateString] = stats;
						}

						foreach (var kvp in dayReport.Stats)
						{
							// The report's stats map has keys that are not typed as ObjectKind;
							// they are cast here before ApplyCounts matches them.
							var objectKind = (ObjectKind)kvp.Key;
							var scanReport = kvp.Value;

							UpdateStatisticsFromScanReport(stats, objectKind, dayReport.Kind, scanReport);
						}

						_logger.LogDebug("Loaded statistics for {Date}: AdsBlocked={AdsBlocked}, DownloadsBlocked={DownloadsBlocked}, WebLinksBlocked={WebLinksBlocked}, NetworkBlocked={NetworkBlocked}, HttpBlocked={HttpBlocked}, HttpsBlocked={HttpsBlocked}",
							dateString, stats.AdsTrackersBlocked, stats.FilesBlockedByActiveProtection, stats.WebLinksBlocked, stats.NetworkActivityBlocked,
							stats.HttpBlocked, stats.HttpsBlocked);
					}

					_logger.LogInformation("Successfully loaded {Count} days of statistics into memory", _historicalStats.Count);

					// Marks today as processed so the next count update does not mistake the load
					// for a crossed day boundary.
					_lastProcessedDate = GetTodayDateString();
				}

				// The send is queued only after the lock is released and is not awaited; its own
				// catch logs any failure.
				_ = Task.Run(() => SendUnsentCompleteDaysAsync());
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while loading scan summary data from agent");
			}
		}

		private void OnDailyScanCountsUpdated(ScanResult[] todayScanResults)
		{
			// Null or empty updates return early, before the day-boundary check, so they never
			// trigger a send.
			if (todayScanResults == null || todayScanResults.Length == 0)
				return;

			lock (_lockObject)
			{
				var today = GetTodayDateString();

				// Example: the last update was on one UTC date and this one on the next, so the
				// earlier day is now complete and a send is queued. While the value is still null,
				// no send is queued.
				if (_lastProcessedDate is not null && _lastProcessedDate != today)
				{
					_logger.LogInformation("Day boundary crossed detected (previous: {PreviousDate}, current: {CurrentDate}). Triggering send of unsent complete days.",
						_lastProcessedDate, today);
					// The queued pass needs _lockObject for its filter step, so it waits until
					// this handler releases the lock.
					_ = Task.Run(() => SendUnsentCompleteDaysAsync());
				}

				_lastProcessedDate = today;

				if (!_historicalStats.ContainsKey(today))
				{
					_historicalStats[today] = new DailyScanStatistics(today);
					_logger.LogDebug("Created new statistics entry for today: {Date}", today);
				}

				var stats = _historicalStats[today];

				// ApplyCounts assigns rather than adds, so each result must carry the day's
				// running totals; a later result for the same pair replaces the earlier values.
				foreach (var result in todayScanResults)
				{
					UpdateStatisticsFromScanResult(stats, result);
				}

				_logger.LogDebug("Updated today's statistics. Date: {Date}, AdsBlocked: {AdsBlocked}, DownloadsBlocked: {DownloadsBlocked}",
					today, stats.AdsTrackersBlocked, stats.FilesBlockedByActiveProtection);
			}
		}

		/// <summary>
		/// The try covers only the queuing of the task; failures inside the send pass are caught
		/// and logged by SendUnsentCompleteDaysAsync itself.
		/// </summary>
		private void OnDayChanged()
		{
			try
			{
				_logger.LogInformation("Day changed event received. Sending previous day's complete statistics.");
				_ = Task.Run(() => SendUnsentCompleteDaysAsync());
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error handling day change for threat protection daily telemetry.");
			}
		}

		/// <summary>
		/// Report entries supply BlockCount as the blocked figure.
		/// </summary>
		private void UpdateStatisticsFromScanReport(DailyScanStatistics stats, ObjectKind kind, ObserverKind observer, ScanReport scanReport)
		{
			ApplyCounts(stats, observer, kind, scanReport.BlockCount, scanReport.ScanCount);
		}

		/// <summary>
		/// Live results supply ThreatCount as the blocked figure.
		/// </summary>
		private void UpdateStatisticsFromScanResult(DailyScanStatistics stats, ScanResult result)
		{
			ApplyCounts(stats, result.ObserverKind, result.Kind, result.ThreatCount, result.ScanCount);
		}

		/// <summary>
		/// Maps an observer and object kind pair to its blocked and scanned fields and overwrites
		/// both. Example: (WebOp, Url) with 3 and 40 sets WebLinksBlocked to 3 and WebLinksScanned
		/// to 40. (WebOp, Network) stores only the blocked count, and any pair not listed changes
		/// nothing.
		/// </summary>
		private void ApplyCounts(DailyScanStatistics stats, ObserverKind observer, ObjectKind kind, long blockedCount, long scannedCount)
		{
			switch ((observer, kind))
			{
				case (ObserverKind.WebOp, ObjectKind.Url):
					stats.WebLinksBlocked = blockedCount;
					stats.WebLinksScanned = scannedCount;
					break;
				case (ObserverKind.WebOp, ObjectKind.Adware):
					stats.AdsTrackersBlocked = blockedCount;
					stats.AdsTrackersScanned = scannedCount;
					break;
				case (ObserverKind.WebOp, ObjectKind.Network):
					stats.NetworkActivityBlocked = blockedCount;
					break;
				case (ObserverKind.WebOp, ObjectKind.Http):
					stats.HttpBlocked = blockedCount;
					stats.HttpScanned = scannedCount;
					break;
				case (ObserverKind.WebOp, ObjectKind.Https):
					stats.HttpsBlocked = blockedCount;
					stats.HttpsScanned = scannedCount;
					break;
				case (ObserverKind.Ap, ObjectKind.File):
					stats.FilesBlockedByActiveProtection = blockedCount;
					stats.FilesScannedByActiveProtection = scannedCount;
					break;
				case (ObserverKind.AtcOp, ObjectKind.Process):
					stats.ProcessesBlockedByAdvanceThreatControl = blockedCount;
					stats.ProcessesScannedByAdvanceThreatControl = scannedCount;
					break;
				case (ObserverKind.ExploitOp, ObjectKind.Process):
					stats.ProcessesBlockedByAntiExploit = blockedCount;
					stats.ProcessesScannedByAntiExploit = scannedCount;
					break;
				case (ObserverKind.RansomProtectOp, ObjectKind.Process):
					stats.ProcessesBlockedByAntiRansom = blockedCount;
					stats.ProcessesScannedByAntiRansom = scannedCount;
					break;
				case (ObserverKind.ScanOp, ObjectKind.Process):
					stats.ProcessesBlockedByManualScan = blockedCount;
					stats.ProcessesScannedByManualScan = scannedCount;
					break;
				case (ObserverKind.ScanOp, ObjectKind.File):
					stats.FilesBlockedByManualScan = blockedCount;
					stats.FilesScannedByManualScan = scannedCount;
					break;
				case (ObserverKind.ScanOp, ObjectKind.RegistryKey):
					stats.RegistryBlockedByManualScan = blockedCount;
					stats.RegistryScannedByManualScan = scannedCount;
					break;
				case (ObserverKind.SchScanOp, ObjectKind.Process):
					stats.ProcessesBlockedByScheduledScan = blockedCount;
					stats.ProcessesScannedByScheduledScan = scannedCount;
					break;
				case (ObserverKind.SchScanOp, ObjectKind.File):
					stats.FilesBlockedByScheduledScan = blockedCount;
					stats.FilesScannedByScheduledScan = scannedCount;
					break;
				case (ObserverKind.SchScanOp, ObjectKind.RegistryKey):
					stats.RegistryBlockedByScheduledScan = blockedCount;
					stats.RegistryScannedByScheduledScan = scannedCount;
					break;
				// The warning names only the object kind, even when the observer is the part that
				// did not match.
				default:
					_logger.LogWarning("Unknown ObjectKind: {Kind}", kind);
					break;
			}
		}

		private async Task SendUnsentCompleteDaysAsync()
		{
			await _sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				_logger.LogInformation("Checking for unsent complete days to send to telemetry.");

				var today = GetTodayDateString();
				// Stays null when no date is stored or the stored text fails to parse; the filter
				// then takes every stored day except today.
				DateTime? lastSentDateTime = null;
				var lastSentDate = _appSettingsManager.Settings.ThreatProtection.LastTelemetrySentDate;
				if (!string.IsNullOrEmpty(lastSentDate))
				{
					if (DateTime.TryParseExact(lastSentDate, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
					{
						lastSentDateTime = parsed;
					}
					else
					{
						_logger.LogWarning("Invalid LastTelemetrySentDate format: {LastSentDate}. Will send all historical days.", lastSentDate);
					}
				}

				List<KeyValuePair<string, DailyScanStatistics>> unsentDays = [];

				// The filter and copy run under the lock so the list is taken from a consistent
				// dictionary; the slow sending afterwards works from the copied list without
				// holding the lock.
				lock (_lockObject)
				{
					unsentDays = _historicalStats
						.Where(kvp =>
						{
							// Today is still collecting counts, so only complete days qualify.
							if (kvp.Key == today)
								return false;

							if (!DateTime.TryParseExact(kvp.Key, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
							{
								_logger.LogWarning("Invalid date format in historical stats: {Date}", kvp.Key);
								return false;
							}

							if (lastSentDateTime.HasValue)
							{
								// The comparison is strictly greater, so the last-sent day itself
								// is never sent again; only later days pass.
								return date > lastSentDateTime.Value;
							}

							return true;
						})
						.OrderBy(kvp => kvp.Key)
						.ToList();
				}

				if (unsentDays.Count == 0)
				{
					_logger.LogInformation("No unsent complete days found.");
					return;
				}

				_logger.LogInformation("Found {Count} unsent complete day(s) to send: {Dates}", 
					unsentDays.Count, string.Join(", ", unsentDays.Select(d => d.Key)));

				// Starts at the stored value, so the setting stays unchanged if the first send
				// fails.
				var lastSuccessfullySentDate = lastSentDate;

				foreach (var kvp in unsentDays)
				{
					var date = kvp.Key;
					var stats = kvp.Value;

					try
					{
						// On the first failure the loop stops. Sending a later day would move the
						// saved date past the failed one, and the strictly-greater filter would
						// then skip the failed day for good.
						await SendDailyStatisticsToTelemetryAsync(date, stats);
						lastSuccessfullySentDate = date;
						_logger.LogInformation("Successfully sent daily statistics for {Date}.", date);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Failed to send daily statistics for {Date}. Stopping to maintain send order.", date);
						break;
					}

					await Task.Delay(DelayBetweenDaysMs).ConfigureAwait(false);
				}

				// The settings are saved only when at least one day went through; the date written
				// is the last day sent in order.
				if (lastSuccessfullySentDate != lastSentDate)
				{
					_appSettingsManager.Settings.ThreatProtection.LastTelemetrySentDate = lastSuccessfullySentDate;
					_appSettingsManager.Save(false);
					_logger.LogInformation("Updated LastTelemetrySentDate to {Date}", lastSuccessfullySentDate);
				}
			}
			catch (Exception ex)
			{
				// This catch-all keeps the fire-and-forget task from ending faulted, since no
				// caller observes it.
				_logger.LogError(ex, "Error in SendUnsentCompleteDaysAsync.");
			}
			finally
			{
				// Released in finally so a failure or early return does not leave later passes
				// waiting forever.
				_sendLock.Release();
			}
		}

		private async Task SendDailyStatisticsToTelemetryAsync(string date, DailyScanStatistics stats)
		{
			// Makes the method asynchronous without any real wait; exceptions from the recording
			// calls below end up in the returned task, which the caller awaits and catches.
			await Task.CompletedTask;

			// The same two tags go on all four measurement groups.
			var tags = new Dictionary<string, string>
			{
				{ "metric_type", "threat_protection_daily" },
				{ "module", "threat_protection" }
			};

			// Each dictionary becomes one named measurement group; the counts become double values
			// through implicit conversion.
			var webProtectionMeasurements = new Dictionary<string, double>
			{
				{ "threat_protection.ads_trackers_blocked", stats.AdsTrackersBlocked },
				{ "threat_protection.ads_trackers_scanned", stats.AdsTrackersScanned },
				{ "threat_protection.web_links_blocked", stats.WebLinksBlocked },
				{ "threat_protection.web_links_scanned", stats.WebLinksScanned },
				{ "threat_protection.network_activity_blocked", stats.NetworkActivityBlocked },
				{ "threat_protection.http_blocked", stats.HttpBlocked },
				{ "threat_protection.http_scanned", stats.HttpScanned },
				{ "threat_protection.https_blocked", stats.HttpsBlocked },
				{ "threat_protection.https_scanned", stats.HttpsScanned },
			};

			var realtimeProtectionMeasurements = new Dictionary<string, double>
			{
				{ "threat_protection.downloads_blocked", stats.FilesBlockedByActiveProtection },
				{ "threat_protection.downloads_scanned", stats.FilesScannedByActiveProtection },
				{ "threat_protection.processes_blocked_by_atc", stats.ProcessesBlockedByAdvanceThreatControl },
				{ "threat_protection.processes_scanned_by_atc", stats.ProcessesScannedByAdvanceThreatControl },
				{ "threat_protection.processes_blocked_by_anti_exploit", stats.ProcessesBlockedByAntiExploit },
				{ "threat_protection.processes_scanned_by_anti_exploit", stats.ProcessesScannedByAntiExploit },
				{ "threat_protection.processes_blocked_by_anti_ransom", stats.ProcessesBlockedByAntiRansom },
				{ "threat_protection.processes_scanned_by_anti_ransom", stats.ProcessesScannedByAntiRansom },
			};

			var deviceProtectionManualScanMeasurements = new Dictionary<string, double>
			{
				{ "threat_protection.processes_blocked_by_manual_scan", stats.ProcessesBlockedByManualScan },
				{ "threat_protection.processes_scanned_by_manual_scan", stats.ProcessesScannedByManualScan },
				{ "threat_protection.files_blocked_by_manual_scan", stats.FilesBlockedByManualScan },
				{ "threat_protection.files_scanned_by_manual_scan", stats.FilesScannedByManualScan },
				{ "threat_protection.registry_blocked_by_manual_scan", stats.RegistryBlockedByManualScan },
				{ "threat_protection.registry_scanned_by_manual_scan", stats.RegistryScannedByManualScan },
			};

			var deviceProtectionScheduleScanMeasurements = new Dictionary<string, double>
			{
				{ "threat_protection.processes_blocked_by_scheduled_scan", stats.ProcessesBlockedByScheduledScan },
				{ "threat_protection.processes_scanned_by_scheduled_scan", stats.ProcessesScannedByScheduledScan },
				{ "threat_protection.files_blocked_by_scheduled_scan", stats.FilesBlockedByScheduledScan },
				{ "threat_protection.files_scanned_by_scheduled_scan", stats.FilesScannedByScheduledScan },
				{ "threat_protection.registry_blocked_by_scheduled_scan", stats.RegistryBlockedByScheduledScan },
				{ "threat_protection.registry_scanned_by_scheduled_scan", stats.RegistryScannedByScheduledScan },
			};

			// The four groups are recorded in sequence. If one throws, the later ones are skipped
			// and the day counts as failed, so a retry records the earlier groups again.
			_telemetryService.RecordMultipleMeasurements(
				"threat_protection.daily_statistics",
				webProtectionMeasurements,
				TelemetryMeasurementUnit.Count,
				tags,
				operation: "metrics");

			_telemetryService.RecordMultipleMeasurements(
				"threat_protection.anti_virus.realtime_protection.daily_statistics",
				realtimeProtectionMeasurements,
				TelemetryMeasurementUnit.Count,
				tags,
				operation: "metrics");

			_telemetryService.RecordMultipleMeasurements(
				"threat_protection.anti_virus.manual_scan.daily_statistics",
				deviceProtectionManualScanMeasurements,
				TelemetryMeasurementUnit.Count,
				tags,
				operation: "metrics");

			_telemetryService.RecordMultipleMeasurements(
				"threat_protection.anti_virus.schedule_scan.daily_statistics",
				deviceProtectionScheduleScanMeasurements,
				TelemetryMeasurementUnit.Count,
				tags,
				operation: "metrics");

			// Logs a subset of the web and download counts for the day just recorded.
			_logger.LogInformation("Sent daily measurements to telemetry for {Date}. AdsBlocked: {AdsBlocked}, DownloadsBlocked: {DownloadsBlocked}, WebLinksBlocked: {WebLinksBlocked}, NetworkBlocked: {NetworkBlocked}, HttpBlocked={HttpBlocked}, HttpsBlocked={HttpsBlocked}",
				date, stats.AdsTrackersBlocked, stats.FilesBlockedByActiveProtection, stats.WebLinksBlocked, stats.NetworkActivityBlocked,
				stats.HttpBlocked, stats.HttpsBlocked);
		}
	}
}
