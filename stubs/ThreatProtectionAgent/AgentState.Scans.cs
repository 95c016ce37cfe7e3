// Stand-in for the threat-protection agent and its Windows service: scans, detections, quarantine, scan summary
// and scheduled scans. A scan walks the paths it is given and counts files; a file holding the EICAR test string
// is a detection.
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using MELVINIX.ThreatProtection.Activities;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;
using EventAction = Tpservices.ActivityEvent.Types.Action;

namespace ThreatProtectionAgent
{
    internal sealed partial class AgentState
    {
        // Split so that this source file does not itself hold the test signature.
        private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(
            @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

        private const int MaxBytesRead = 1024 * 1024;
        private const long ProgressIntervalMs = 200;
        private const long SecondsPerDay = 24 * 60 * 60;

        private readonly List<ScanRun> _scans = new List<ScanRun>();
        private readonly List<Detection> _detections = new List<Detection>();
        private readonly List<QuarantineEntry> _quarantine = new List<QuarantineEntry>();
        private readonly List<ScheduledScan> _schedules = new List<ScheduledScan>();
        private readonly Dictionary<(long Day, ObserverKind Observer, ObjectKind Kind), ScanReport> _summary =
            new Dictionary<(long, ObserverKind, ObjectKind), ScanReport>();

        private ScanRun _activeScan;
        private ScheduledScanInstance _lastScheduled;

        private sealed class ScanRun
        {
            public ScanHistoryEntry Entry { get; init; }
            public ObserverKind Observer { get; init; }
            public ScheduledScanInstance Instance { get; init; }
            public CancellationTokenSource Cancel { get; } = new CancellationTokenSource();
            public List<Detection> Detections { get; } = new List<Detection>();
            public string Id => Entry.ScanId.Id;
        }

        private sealed class QuarantineEntry
        {
            public QuarantineItem Item { get; init; }
            public byte[] Content { get; init; }
        }

        #region Scans

        public ScanCreateResponse CreateScan(ScanCreateRequest request)
        {
            lock (_lock)
            {
                return StartScanLocked(request, ScanOrigin.OnDemand, null);
            }
        }

        public Response StopScan(ScanId scanId)
        {
            lock (_lock)
            {
                if (_activeScan == null || _activeScan.Id != scanId.Id)
                {
                    return Fail("No running scan has this id.");
                }

                _activeScan.Cancel.Cancel();
                return Ok();
            }
        }

        public ScanHistoryList GetScanHistory(ScanHistoryRequest request)
        {
            lock (_lock)
            {
                var entries = _scans.AsEnumerable().Reverse().Skip(Math.Max(0, request.Offset));

                if (request.Limit > 0)
                {
                    entries = entries.Take(request.Limit);
                }

                var list = new ScanHistoryList { TotalCount = _scans.Count };
                list.Entries.AddRange(entries.Select(s => s.Entry.Clone()));
                return list;
            }
        }

        public DetectionList GetScanDetections(ScanId scanId)
        {
            lock (_lock)
            {
                var run = _scans.FirstOrDefault(s => s.Id == scanId.Id);
                var list = new DetectionList();

                if (run != null)
                {
                    list.Detections.AddRange(run.Detections.Select(d => d.Clone()));
                    list.TotalCount = (uint)run.Detections.Count;
                }

                return list;
            }
        }

        private ScanCreateResponse StartScanLocked(ScanCreateRequest request, ScanOrigin origin, ScheduledScanInstance instance)
        {
            var status = ComputeStatusLocked();

            if (status == AgentStatusEnum.LicenseInvalid)
            {
                return new ScanCreateResponse { Status = Fail("The licence is not valid.") };
            }

            if (!_features[FeatureType.SystemScan])
            {
                return new ScanCreateResponse { Status = Fail("System scan is turned off.") };
            }

            if (_activeScan != null)
            {
                return new ScanCreateResponse { Status = Fail("A scan is already running.", ResponseCodes.LimitReached) };
            }

            var roots = ScanRoots(request);

            if (roots.Count == 0)
            {
                return new ScanCreateResponse { Status = Fail("None of the paths to scan exists.") };
            }

            var config = _configuration.ScannerConfig?.Clone() ?? new ScannerConfig();
            if (request.Options != null)
            {
                if (request.Options.ActionsForInfected.Count > 0)
                    config.ActionsForInfected.Clear();
                config.MergeFrom(request.Options);
            }

            var run = new ScanRun
            {
                Observer = origin == ScanOrigin.Scheduled ? ObserverKind.SchScanOp : ObserverKind.ScanOp,
                Instance = instance,
                Entry = new ScanHistoryEntry
                {
                    ScanId = new ScanId { Id = Guid.NewGuid().ToString() },
                    ScanOrigin = origin,
                    ScanType = request.Type,
                    StartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    Status = ScanHistoryEntry.Types.Status.Running,
                    ScanConfig = config,
                    ScanScope = JsonSerializer.Serialize(new { paths = roots })
                }
            };

            if (instance != null)
            {
                instance.ScanId = run.Id;
                run.Entry.ScheduledExecuteTime = instance.At;
            }

            _scans.Add(run);
            _activeScan = run;
            PublishLocked(ScanEvent(run, EventAction.Started, 0));

            _ = Task.Run(() => RunScan(run, roots));

            return new ScanCreateResponse { Status = Ok(), ScanId = run.Entry.ScanId.Clone() };
        }

        private static List<string> ScanRoots(ScanCreateRequest request)
        {
            IEnumerable<string> roots = request.Paths.Where(p => !string.IsNullOrWhiteSpace(p));

            if (!roots.Any())
            {
                roots = request.Type switch
                {
                    ScanType.Quick => new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                        Path.GetTempPath()
                    },
                    ScanType.Full => DriveInfo.GetDrives()
                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => d.RootDirectory.FullName),
                    _ => Array.Empty<string>()
                };
            }

            return roots
                .Where(p => !string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p)))
                .Select(Path.GetFullPath)
                .Distinct(PathComparer)
                .ToList();
        }

        private void RunScan(ScanRun run, IReadOnlyList<string> roots)
        {
            var token = run.Cancel.Token;
            var sinceProgress = Stopwatch.StartNew();

            try
            {
                // The files are listed first, so that each progress event carries the share scanned (percent)
                var files = roots.SelectMany(EnumerateFiles).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    ScanFile(run, files[i]);

                    if (sinceProgress.ElapsedMilliseconds >= ProgressIntervalMs)
                    {
                        sinceProgress.Restart();

                        lock (_lock)
                        {
                            PublishLocked(ScanEvent(run, EventAction.Scan, (uint)(i * 100L / files.Count)));
                        }
                    }
                }

                FinishScan(run, ScanHistoryEntry.Types.Status.Completed, EventAction.Completed, null);
            }
            catch (OperationCanceledException)
            {
                FinishScan(run, ScanHistoryEntry.Types.Status.Stopped, EventAction.Cancelled, null);
            }
            catch (Exception ex)
            {
                FinishScan(run, ScanHistoryEntry.Types.Status.Failed, EventAction.Failed, ex.Message);
            }
        }

        private static IEnumerable<string> EnumerateFiles(string root)
        {
            if (File.Exists(root))
            {
                return new[] { root };
            }

            return Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            });
        }

        private void ScanFile(ScanRun run, string file)
        {
            lock (_lock)
            {
                if (IsExcludedLocked(file))
                {
                    return;
                }

                run.Entry.ScannedCount++;
                CountLocked(run.Observer, ObjectKind.File, scanned: 1, blocked: 0);
            }

            byte[] content;

            try
            {
                content = ReadHead(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }

            if (content.AsSpan().IndexOf(Eicar) >= 0)
            {
                HandleInfection(run, file);
            }
        }

        private static byte[] ReadHead(string file)
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[(int)Math.Min(stream.Length, MaxBytesRead)];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private void HandleInfection(ScanRun run, string file)
        {
            byte[] content;

            try
            {
                content = File.ReadAllBytes(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }

            var sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            var action = run.Entry.ScanConfig.ActionsForInfected.FirstOrDefault(a => a != ScanFileAction.Unspecified);
            var outcome = Outcome.ThreatDetected;
            QuarantineItem quarantined = null;

            lock (_lock)
            {
                if (IsExcludedLocked(file, sha256))
                {
                    return;
                }
            }

            try
            {
                switch (action)
                {
                    case ScanFileAction.ScanIgnore:
                        break;

                    case ScanFileAction.ScanDelete:
                    case ScanFileAction.ScanDisinfectOrDelete:
                        File.Delete(file);
                        outcome = Outcome.Deleted;
                        break;

                    default:
                        File.Delete(file);
                        outcome = Outcome.Quarantined;
                        quarantined = new QuarantineItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            Filepath = file,
                            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            ThreatName = EicarName,
                            Threat = "Virus",
                            Sha256 = sha256,
                            FileSize = content.LongLength
                        };
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                outcome = Outcome.Failed;
            }

            var reportId = Guid.NewGuid().ToString("N");
            var threats = JsonSerializer.Serialize(new[] { new[] { "Virus", EicarName } });

            var detection = new Detection
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ObjectType = ObjectKind.File,
                ObjectName = file,
                ActionTaken = outcome,
                ActionOrigin = FeatureType.SystemScan
            };
            detection.AdditionalDetails[ActivityDataKeys.Threats] = threats;
            detection.AdditionalDetails[ActivityDataKeys.Sha256] = sha256;
            detection.AdditionalDetails[ActivityDataKeys.ReportId] = reportId;
            detection.AdditionalDetails[ActivityDataKeys.ScanId] = run.Id;

            lock (_lock)
            {
                if (quarantined != null)
                {
                    detection.AdditionalDetails[ActivityDataKeys.QuarantineId] = quarantined.Id;
                    _quarantine.Add(new QuarantineEntry { Item = quarantined, Content = content });
                }

                _detections.Add(detection);
                run.Detections.Add(detection);
                run.Entry.DetectionCount++;
                CountLocked(run.Observer, ObjectKind.File, scanned: 0, blocked: 1);

                PublishLocked(NewEvent(run.Observer, EventAction.Scan, outcome == Outcome.Quarantined ? Outcome.Blocked : outcome,
                    ObjectKind.File, file,
                    (ActivityDataKeys.Threats, threats),
                    (ActivityDataKeys.Sha256, sha256),
                    (ActivityDataKeys.ReportId, reportId),
                    (ActivityDataKeys.ScanId, run.Id)));

                if (quarantined != null)
                {
                    PublishLocked(NewEvent(ObserverKind.QuarantineOp, EventAction.Quarantined, Outcome.Quarantined,
                        ObjectKind.File, file,
                        (ActivityDataKeys.QuarantineId, quarantined.Id),
                        (ActivityDataKeys.Threats, threats),
                        (ActivityDataKeys.Sha256, sha256)));
                }

                PublishLocked(ScanEvent(run, EventAction.Scan, null));
            }
        }

        private const string EicarName = "EICAR-Test-File";

        private void FinishScan(ScanRun run, ScanHistoryEntry.Types.Status status, EventAction action, string error)
        {
            lock (_lock)
            {
                run.Entry.Status = status;
                run.Entry.EndedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                if (_activeScan == run)
                {
                    _activeScan = null;
                }

                if (run.Instance != null)
                {
                    run.Instance.State = ScheduledScanState.ScheduledScanComplete;
                    _lastScheduled = run.Instance;
                }

                var finished = ScanEvent(run, action, status == ScanHistoryEntry.Types.Status.Completed ? 100 : null);
                if (error != null)
                {
                    finished.Outcome = Outcome.Failed;
                    finished.Data[ActivityDataKeys.Error] = error;
                }

                PublishLocked(finished);
                PublishLocked(ReportEventLocked());
                PublishLocked(BlockedCountsEventLocked());
            }
        }

        private static ActivityEvent ScanEvent(ScanRun run, EventAction action, uint? progress)
        {
            var activity = NewEvent(run.Observer, action, Outcome.Succeeded, ObjectKind.Item, run.Id,
                (ActivityDataKeys.ScanId, run.Id),
                (ActivityDataKeys.ScanType, run.Entry.ScanType.ToString()),
                (ActivityDataKeys.ScannedCount, run.Entry.ScannedCount.ToString(CultureInfo.InvariantCulture)),
                (ActivityDataKeys.DetectedCount, run.Entry.DetectionCount.ToString(CultureInfo.InvariantCulture)),
                (ActivityDataKeys.RebootRequired, "false"));

            if (progress != null)
            {
                activity.Data[ActivityDataKeys.Progress] = progress.Value.ToString(CultureInfo.InvariantCulture);
            }

            return activity;
        }

        #endregion

        #region Detections and summary

        public DetectionList GetDetections(EnumerateRequest request)
        {
            lock (_lock)
            {
                var list = new DetectionList { TotalCount = (uint)_detections.Count };
                list.Detections.AddRange(Page(_detections, request).Select(d => d.Clone()));
                return list;
            }
        }

        public Response ClearDetections(ClearDetectionRequest request)
        {
            lock (_lock)
            {
                _detections.RemoveAll(d => request.ObjectKinds.Count == 0 || request.ObjectKinds.Contains(d.ObjectType));
                PublishLocked(CleanupEvent(ObserverKind.HistoryOp, ObjectKind.Report));
                return Ok();
            }
        }

        public ScanSummary GetScanSummary(ScanPeriod period)
        {
            lock (_lock)
            {
                var end = period.Interval > 0 ? period.Start + period.Interval : long.MaxValue;
                var entries = _summary.Where(e => e.Key.Day + SecondsPerDay > period.Start && e.Key.Day < end).ToList();
                var summary = new ScanSummary { Start = period.Start, Interval = period.Interval };

                foreach (var kind in entries.GroupBy(e => e.Key.Kind))
                {
                    summary.Stats[(int)kind.Key] = new ScanReport
                    {
                        ScanCount = (uint)kind.Sum(e => e.Value.ScanCount),
                        BlockCount = (uint)kind.Sum(e => e.Value.BlockCount)
                    };
                }

                foreach (var day in entries.GroupBy(e => (e.Key.Day, e.Key.Observer)).OrderBy(g => g.Key.Day))
                {
                    var report = new SummaryReport { Date = day.Key.Day, Kind = day.Key.Observer };

                    foreach (var entry in day)
                    {
                        report.Stats[(int)entry.Key.Kind] = entry.Value.Clone();
                    }

                    summary.Report.Add(report);
                }

                return summary;
            }
        }

        public Response ClearScanSummary()
        {
            lock (_lock)
            {
                _summary.Clear();
                PublishLocked(CleanupEvent(ObserverKind.HistoryOp, ObjectKind.Report));
                return Ok();
            }
        }

        private void CountLocked(ObserverKind observer, ObjectKind kind, uint scanned, uint blocked)
        {
            var day = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SecondsPerDay * SecondsPerDay;

            if (!_summary.TryGetValue((day, observer, kind), out var report))
            {
                report = new ScanReport();
                _summary[(day, observer, kind)] = report;
            }

            report.ScanCount += scanned;
            report.BlockCount += blocked;
        }

        private ActivityEvent ReportEventLocked()
        {
            var today = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / SecondsPerDay * SecondsPerDay;

            return NewEvent(ObserverKind.ActivityOp, EventAction.Changed, Outcome.Succeeded, ObjectKind.Report, "summary",
                (ActivityDataKeys.Overall, ReportJson(_summary)),
                (ActivityDataKeys.Today, ReportJson(_summary.Where(e => e.Key.Day == today))));
        }

        private static string ReportJson(IEnumerable<KeyValuePair<(long Day, ObserverKind Observer, ObjectKind Kind), ScanReport>> entries)
        {
            return JsonSerializer.Serialize(entries
                .GroupBy(e => (e.Key.Observer, e.Key.Kind))
                .Select(g => new Dictionary<string, object>
                {
                    ["observer"] = g.Key.Observer.ToString(),
                    ["kind"] = g.Key.Kind.ToString(),
                    ["scanCount"] = g.Sum(e => e.Value.ScanCount),
                    ["blockCount"] = g.Sum(e => e.Value.BlockCount)
                }));
        }

        private ActivityEvent BlockedCountsEventLocked()
        {
            long Blocked(Func<ObserverKind, bool> observer) =>
                _summary.Where(e => observer(e.Key.Observer)).Sum(e => (long)e.Value.BlockCount);

            return NewEvent(ObserverKind.ActivityOp, EventAction.Changed, Outcome.Succeeded, ObjectKind.Item, "blocked",
                (ActivityDataKeys.DeviceProtectionBlocked,
                    Blocked(o => o is ObserverKind.ScanOp or ObserverKind.SchScanOp).ToString(CultureInfo.InvariantCulture)),
                (ActivityDataKeys.ActiveProtectionBlocked,
                    Blocked(o => o == ObserverKind.Ap).ToString(CultureInfo.InvariantCulture)));
        }

        private static ActivityEvent CleanupEvent(ObserverKind observer, ObjectKind kind)
        {
            return NewEvent(observer, EventAction.Cleanup, Outcome.Deleted, kind, string.Empty,
                (ActivityDataKeys.ExpiredTimestamp, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)));
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> items, EnumerateRequest request)
        {
            var page = items.Skip((int)request.StartIndex);
            return request.Count > 0 ? page.Take((int)request.Count) : page;
        }

        #endregion

        #region Quarantine and backups

        public EnumerateResult GetQuarantine(EnumerateRequest request)
        {
            lock (_lock)
            {
                var result = new EnumerateResult { TotalCount = (uint)_quarantine.Count };
                result.Items.AddRange(Page(_quarantine, request).Select(q => q.Item.Clone()));
                return result;
            }
        }

        public Response DeleteQuarantine(IEnumerable<string> ids)
        {
            lock (_lock)
            {
                var missing = ids.Where(id => _quarantine.RemoveAll(q => q.Item.Id == id) == 0).ToList();
                return missing.Count == 0 ? Ok() : Fail("Not in quarantine: " + string.Join(", ", missing));
            }
        }

        public Response RestoreQuarantine(RestoreQuarantineRequest request)
        {
            QuarantineEntry entry;

            lock (_lock)
            {
                entry = _quarantine.FirstOrDefault(q => q.Item.Id == request.Id);
            }

            if (entry == null)
            {
                return Fail("Not in quarantine: " + request.Id);
            }

            var target = entry.Item.Filepath;
            if (!string.IsNullOrEmpty(request.RestorePath))
            {
                target = Directory.Exists(request.RestorePath)
                    ? Path.Combine(request.RestorePath, Path.GetFileName(entry.Item.Filepath))
                    : request.RestorePath;
            }

            if (File.Exists(target) && !request.OverwriteIfFileExist)
            {
                return Fail("The file already exists: " + target);
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, entry.Content);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Fail(ex.Message);
            }

            lock (_lock)
            {
                if (request.ExcludeOnRestore)
                {
                    var files = ExclusionListLocked(ObjectKind.File);
                    if (!files.Contains(target, PathComparer))
                        files.Add(target);
                }

                if (!request.HasDeleteQuarantineAfterRestore || request.DeleteQuarantineAfterRestore)
                {
                    _quarantine.Remove(entry);
                }
            }

            return Ok();
        }

        public Response ClearQuarantine()
        {
            lock (_lock)
            {
                _quarantine.Clear();
                PublishLocked(CleanupEvent(ObserverKind.QuarantineOp, ObjectKind.File));
                return Ok();
            }
        }

        /// <summary>
        /// RansomProtect backups: the stand-in has no ransomware guard, so it keeps no backups.
        /// </summary>
        public BackedUpFileList GetBackups()
        {
            return new BackedUpFileList();
        }

        public Response RestoreBackup(BackedUpFileRequest request)
        {
            return Fail($"No backup is held for group {request.GroupId}.");
        }

        #endregion

        #region Scheduled scans

        public Response ScheduleScan(ScheduledScan scan)
        {
            if (string.IsNullOrWhiteSpace(scan.Id?.Name))
            {
                return Fail("The scheduled scan has no id.");
            }

            if (scan.Schedule == null || scan.Schedule.Days.Count == 0 || scan.Schedule.Hour > 23 || scan.Schedule.Minute > 59)
            {
                return Fail("The schedule is not valid.");
            }

            lock (_lock)
            {
                _schedules.RemoveAll(s => s.Id.Name == scan.Id.Name);
                _schedules.Add(scan.Clone());
                return Ok();
            }
        }

        public Response RemoveScheduledScan(ScheduledScanId id)
        {
            lock (_lock)
            {
                return _schedules.RemoveAll(s => s.Id.Name == id.Name) > 0 ? Ok() : Fail("No scheduled scan has this id.");
            }
        }

        public ScheduledScanList GetScheduledScans()
        {
            lock (_lock)
            {
                var list = new ScheduledScanList();
                list.Scans.AddRange(_schedules.Select(s => s.Clone()));
                return list;
            }
        }

        public ScheduledScanInfo GetScheduledScanInfo()
        {
            lock (_lock)
            {
                var info = new ScheduledScanInfo();

                if (_activeScan?.Instance != null)
                {
                    info.Current = _activeScan.Instance.Clone();
                    info.Current.Status = new ScheduledScanInstance.Types.Status { Stage = ScheduledScanStage.ScheduledScanFilesystem };
                }

                if (_lastScheduled != null)
                {
                    info.Last = _lastScheduled.Clone();
                }

                if (_features[FeatureType.ScheduledScanning])
                {
                    var now = DateTime.Now;
                    var next = _schedules
                        .Where(s => s.Enabled)
                        .Select(s => (Scan: s, At: NextFireTime(s, now)))
                        .Where(n => n.At != null)
                        .OrderBy(n => n.At)
                        .FirstOrDefault();

                    if (next.Scan != null)
                    {
                        info.Next = new ScheduledScanInstance
                        {
                            Id = next.Scan.Id.Clone(),
                            At = new DateTimeOffset(next.At.Value).ToUnixTimeSeconds(),
                            State = ScheduledScanState.ScheduledScanPending
                        };
                    }
                }

                return info;
            }
        }

        private void RunDueSchedules(DateTimeOffset previous, DateTimeOffset now)
        {
            lock (_lock)
            {
                if (!_agentRunning || !_features[FeatureType.ScheduledScanning])
                {
                    return;
                }

                foreach (var schedule in _schedules.Where(s => s.Enabled))
                {
                    var due = NextFireTime(schedule, previous.LocalDateTime);

                    if (due == null || due.Value > now.LocalDateTime)
                    {
                        continue;
                    }

                    var instance = new ScheduledScanInstance
                    {
                        Id = schedule.Id.Clone(),
                        At = new DateTimeOffset(due.Value).ToUnixTimeSeconds(),
                        State = ScheduledScanState.ScheduledScanRunning,
                        ActualFireAt = now.ToUnixTimeSeconds()
                    };

                    var running = _activeScan;
                    var started = StartScanLocked(schedule.Scan ?? new ScanCreateRequest { Type = ScanType.Quick },
                        ScanOrigin.Scheduled, instance);

                    if (started.Status.Response_ != ResponseCodes.Success)
                    {
                        SkipScheduledLocked(schedule, instance, running);
                    }
                }
            }
        }

        private void SkipScheduledLocked(ScheduledScan schedule, ScheduledScanInstance instance, ScanRun running)
        {
            instance.State = ScheduledScanState.ScheduledScanComplete;
            _lastScheduled = instance;

            var entry = new ScanHistoryEntry
            {
                ScanId = new ScanId { Id = Guid.NewGuid().ToString() },
                ScanOrigin = ScanOrigin.Scheduled,
                ScanType = schedule.Scan?.Type ?? ScanType.Quick,
                StartedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                EndedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Status = ScanHistoryEntry.Types.Status.Skipped,
                ScheduledExecuteTime = instance.At,
                SkipReason = running == null
                    ? ScanHistoryEntry.Types.SkipReason.UnknownSkip
                    : running.Entry.ScanOrigin == ScanOrigin.Scheduled
                        ? ScanHistoryEntry.Types.SkipReason.ScheduledScanRunning
                        : ScanHistoryEntry.Types.SkipReason.OnDemandScanRunning
            };

            var run = new ScanRun { Entry = entry, Observer = ObserverKind.SchScanOp, Instance = instance };
            _scans.Add(run);
            PublishLocked(ScanEvent(run, EventAction.Skipped, null));
        }

        private static DateTime? NextFireTime(ScheduledScan scan, DateTime after)
        {
            for (var day = 0; day <= 7; day++)
            {
                var date = after.Date.AddDays(day);

                if (!scan.Schedule.Days.Contains((ScheduleDay)(int)date.DayOfWeek))
                {
                    continue;
                }

                var at = date.AddHours(scan.Schedule.Hour).AddMinutes(scan.Schedule.Minute);
                if (at > after)
                {
                    return at;
                }
            }

            return null;
        }

        #endregion
    }
}
