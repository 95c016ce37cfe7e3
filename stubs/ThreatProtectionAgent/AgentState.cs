// Stand-in for the threat-protection agent and its Windows service: the agent's state, kept in memory
// (status, licence, features, configuration, exclusions, definitions, diagnostics and the activity stream).
using System.Threading.Channels;
using Google.Protobuf;
using MELVINIX.ThreatProtection.Activities;
using Tpservices;
using ObserverKind = Tpservices.ActivityEvent.Types.ObserverKind;
using EventAction = Tpservices.ActivityEvent.Types.Action;
using TokenStatus = Tpservices.LicenseState.Types.TokenValidationStatus;

namespace ThreatProtectionAgent
{
    internal sealed partial class AgentState : IDisposable
    {
        private static readonly TimeSpan DefaultLicenseDuration = TimeSpan.FromDays(1);
        private static readonly StringComparer PathComparer =
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        private readonly object _lock = new object();
        private readonly List<Channel<ActivityEvent>> _subscribers = new List<Channel<ActivityEvent>>();
        private readonly Dictionary<FeatureType, bool> _features = Enum.GetValues<FeatureType>().ToDictionary(f => f, _ => true);
        private readonly Dictionary<ObjectKind, List<string>> _exclusions = new Dictionary<ObjectKind, List<string>>();
        private readonly CancellationTokenSource _disposing = new CancellationTokenSource();
        // The sections the program reads without a null check, with their default values; what it sets is merged in.
        private readonly Configurations _configuration = new Configurations
        {
            WebConfiguration = new WebConfiguration(),
            GeneralOptions = new GeneralOptions { HistoryConfiguration = new HistoryConfiguration() }
        };
        private readonly DefUpdateInfo _definitions = new DefUpdateInfo
        {
            Status = ThreatDefUpdateStatus.UpdateIdle,
            VersionStatus = ThreatDefinitionVersionStatus.Outdated
        };

        private bool _agentRunning = true;
        private AgentStatusEnum? _reportedStatus;
        private bool _licensed;
        private DateTimeOffset _licenseExpiry;
        private string _accessToken = string.Empty;
        private CancellationTokenSource _definitionUpdate;
        private LogConfiguration _agentLog = new LogConfiguration { Level = LogConfiguration.Types.LogLevel.Information };
        private LogConfiguration _serviceLog = new LogConfiguration { Level = LogConfiguration.Types.LogLevel.Information };
        private int _parentProcessId;
        private string _agentEventData = string.Empty;
        private DateTimeOffset _lastTick;

        public void Start()
        {
            _lastTick = DateTimeOffset.Now;
            _ = Task.Run(() => TickAsync(_disposing.Token));
        }

        public void Dispose()
        {
            _disposing.Cancel();

            lock (_lock)
            {
                _activeScan?.Cancel.Cancel();
                _definitionUpdate?.Cancel();
                CompleteSubscribersLocked();
            }
        }

        #region Status

        public bool IsAgentRunning
        {
            get
            {
                lock (_lock)
                {
                    return _agentRunning;
                }
            }
        }

        public AgentStatus GetAgentStatus()
        {
            lock (_lock)
            {
                var status = ComputeStatusLocked();
                var result = new AgentStatus
                {
                    Status = status,
                    DefStatus = _definitions.Clone(),
                    ErrorCode = status == AgentStatusEnum.NoFeaturesEnabled
                        ? AgentErrorCodes.AgentNoFeaturesEnabled
                        : AgentErrorCodes.AgentNone
                };

                result.Features.AddRange(_features.Select(f => new FeatureStatus { Feature = f.Key, Active = f.Value }));
                return result;
            }
        }

        /// <summary>
        /// Stops the agent: its streams end and its calls are refused until a client registers again.
        /// </summary>
        public Response StopAgent(bool clearLicense, string reason)
        {
            lock (_lock)
            {
                if (!_agentRunning)
                {
                    return Fail("The agent is not running.");
                }

                _agentRunning = false;
                _activeScan?.Cancel.Cancel();
                _definitionUpdate?.Cancel();

                if (clearLicense)
                {
                    _licensed = false;
                }

                _agentEventData = $"{DateTimeOffset.Now:u} {reason}";
                CheckStatusLocked();
                CompleteSubscribersLocked();
                return Ok();
            }
        }

        /// <summary>
        /// A client registers itself as the parent process; the Windows service starts the agent for it.
        /// </summary>
        public Response SetParentProcess(int processId)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return Fail($"No process with id {processId} is running.");
            }

            lock (_lock)
            {
                _parentProcessId = processId;
                _agentRunning = true;
                CheckStatusLocked();
                return Ok();
            }
        }

        public Response SetLogConfiguration(LogConfiguration configuration, bool agent)
        {
            if (!configuration.HasLevel)
            {
                return Fail("No log level given.");
            }

            lock (_lock)
            {
                if (agent)
                {
                    _agentLog = configuration.Clone();
                }
                else
                {
                    _serviceLog = configuration.Clone();
                }

                return Ok();
            }
        }

        public QueryDiagnosticsResponse QueryDiagnostics(bool clearCrash)
        {
            lock (_lock)
            {
                var response = new QueryDiagnosticsResponse
                {
                    ServiceStatusCode = 0,
                    ServiceEventData = $"Parent process: {_parentProcessId}; log level: {_serviceLog.Level}",
                    AgentStatusCode = (long)ComputeStatusLocked(),
                    AgentEventData = _agentEventData
                };

                if (clearCrash)
                {
                    _agentEventData = string.Empty;
                }

                return response;
            }
        }

        public Response ToggleFeature(FeatureState state)
        {
            lock (_lock)
            {
                if (!_features.ContainsKey(state.Feature))
                {
                    return Fail($"Unknown feature {state.Feature}.");
                }

                _features[state.Feature] = state.Active;
                CheckStatusLocked();
                return Ok();
            }
        }

        private AgentStatusEnum ComputeStatusLocked()
        {
            if (!_agentRunning)
            {
                return AgentStatusEnum.NotRunning;
            }

            if (!IsLicensedLocked())
            {
                return AgentStatusEnum.LicenseInvalid;
            }

            return _features.Values.Any(active => active) ? AgentStatusEnum.Running : AgentStatusEnum.NoFeaturesEnabled;
        }

        private void CheckStatusLocked()
        {
            var status = ComputeStatusLocked();

            if (_reportedStatus == status)
            {
                return;
            }

            _reportedStatus = status;
            PublishLocked(StatusEvent(status));
        }

        private static ActivityEvent StatusEvent(AgentStatusEnum status)
        {
            return NewEvent(ObserverKind.AgentOp, EventAction.Changed, Outcome.Succeeded, ObjectKind.Agent, "agent",
                (ActivityDataKeys.AgentStatus, status.ToString()),
                (ActivityDataKeys.ErrorCode, (status == AgentStatusEnum.NoFeaturesEnabled
                    ? AgentErrorCodes.AgentNoFeaturesEnabled
                    : AgentErrorCodes.AgentNone).ToString()),
                (ActivityDataKeys.InternalErrorCode, "0"));
        }

        private async Task TickAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    var now = DateTimeOffset.Now;

                    lock (_lock)
                    {
                        // A licence that runs out turns the agent to LicenseInvalid.
                        CheckStatusLocked();
                    }

                    RunDueSchedules(_lastTick, now);
                    _lastTick = now;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        #endregion

        #region Licence

        public LicenseState SetLicense(LicenseSetRequest request)
        {
            lock (_lock)
            {
                var duration = request.HasDuration ? TimeSpan.FromSeconds(request.Duration) : DefaultLicenseDuration;

                _licensed = request.Licensed;
                _licenseExpiry = DateTimeOffset.UtcNow + duration;
                _accessToken = request.UrlScanAccessToken ?? string.Empty;

                CheckStatusLocked();
                return LicenseStateLocked();
            }
        }

        public LicenseState GetLicenseState()
        {
            lock (_lock)
            {
                return LicenseStateLocked();
            }
        }

        private bool IsLicensedLocked()
        {
            return _licensed && DateTimeOffset.UtcNow < _licenseExpiry;
        }

        private LicenseState LicenseStateLocked()
        {
            var licensed = IsLicensedLocked();

            return new LicenseState
            {
                IsLicensed = licensed,
                TimeLeft = licensed ? (long)(_licenseExpiry - DateTimeOffset.UtcNow).TotalSeconds : 0,
                // The stand-in has no licence server to validate the web-protection token with: a token is never accepted.
                TokenStatus = string.IsNullOrEmpty(_accessToken) ? TokenStatus.NoTokenProvided : TokenStatus.Unauthorized,
                Response = Ok()
            };
        }

        #endregion

        #region Configuration and exclusions

        public Configurations GetConfiguration()
        {
            lock (_lock)
            {
                var configuration = _configuration.Clone();
                configuration.Exclusions = ExclusionsLocked();
                return configuration;
            }
        }

        public Response SetConfiguration(Configurations configuration)
        {
            lock (_lock)
            {
                if (configuration.Exclusions != null)
                {
                    var added = AddExclusionsLocked(configuration.Exclusions.Exclusions);
                    if (added != null)
                    {
                        return added;
                    }
                }

                var update = configuration.Clone();
                update.Exclusions = null;

                // Lists are replaced, not appended to.
                if (update.ScannerConfig?.ActionsForInfected.Count > 0)
                    _configuration.ScannerConfig?.ActionsForInfected.Clear();
                if (update.ScannerConfig?.ActionsForSuspicious.Count > 0)
                    _configuration.ScannerConfig?.ActionsForSuspicious.Clear();
                if (update.OnAccessConfig?.ActionsForInfected.Count > 0)
                    _configuration.OnAccessConfig?.ActionsForInfected.Clear();
                if (update.OnAccessConfig?.ActionsForSuspicious.Count > 0)
                    _configuration.OnAccessConfig?.ActionsForSuspicious.Clear();

                _configuration.MergeFrom(update);
                return Ok();
            }
        }

        public ExclusionsList GetExclusions()
        {
            lock (_lock)
            {
                return ExclusionsLocked();
            }
        }

        public ExcludedPaths GetExcludedPaths(ObjectKind kind)
        {
            lock (_lock)
            {
                var result = new ExcludedPaths { Type = kind };

                if (_exclusions.TryGetValue(kind, out var paths))
                {
                    result.Paths.AddRange(paths);
                }

                return result;
            }
        }

        public Response AddExclusions(IEnumerable<ExcludedPaths> exclusions)
        {
            lock (_lock)
            {
                return AddExclusionsLocked(exclusions) ?? Ok();
            }
        }

        public Response RemoveExclusions(IEnumerable<ExcludedPaths> exclusions)
        {
            lock (_lock)
            {
                var missing = new List<string>();

                foreach (var exclusion in exclusions)
                {
                    foreach (var path in exclusion.Paths)
                    {
                        if (!_exclusions.TryGetValue(exclusion.Type, out var paths) || paths.RemoveAll(p => PathComparer.Equals(p, path)) == 0)
                        {
                            missing.Add(path);
                        }
                    }
                }

                return missing.Count == 0 ? Ok() : Fail("Not excluded: " + string.Join(", ", missing));
            }
        }

        public ExcludeReportIdResponse ExcludeReportIds(IEnumerable<string> reportIds, bool add)
        {
            lock (_lock)
            {
                var response = new ExcludeReportIdResponse();

                foreach (var reportId in reportIds)
                {
                    var detection = _detections.FirstOrDefault(d =>
                        d.AdditionalDetails.TryGetValue(ActivityDataKeys.ReportId, out var id) && id == reportId);

                    var result = new ExcludeReportIdResult { ReportId = reportId };

                    if (detection == null)
                    {
                        result.Response = ResponseCodes.Fail;
                        result.Error = "Unknown report id.";
                    }
                    else
                    {
                        result.Kind = detection.ObjectType;
                        result.Path = detection.ObjectName;

                        var paths = ExclusionListLocked(detection.ObjectType);
                        if (add)
                        {
                            if (!paths.Contains(detection.ObjectName, PathComparer))
                                paths.Add(detection.ObjectName);
                            result.Response = ResponseCodes.Success;
                        }
                        else if (paths.RemoveAll(p => PathComparer.Equals(p, detection.ObjectName)) > 0)
                        {
                            result.Response = ResponseCodes.Success;
                        }
                        else
                        {
                            result.Response = ResponseCodes.Fail;
                            result.Error = "The detection is not excluded.";
                        }
                    }

                    response.ExcludedItems.Add(result);
                }

                return response;
            }
        }

        private Response AddExclusionsLocked(IEnumerable<ExcludedPaths> exclusions)
        {
            var list = exclusions.ToList();

            if (list.SelectMany(e => e.Paths).Any(string.IsNullOrWhiteSpace))
            {
                return Fail("An exclusion path is empty.");
            }

            foreach (var exclusion in list)
            {
                var paths = ExclusionListLocked(exclusion.Type);

                foreach (var path in exclusion.Paths.Where(p => !paths.Contains(p, PathComparer)))
                {
                    paths.Add(path);
                }
            }

            return null;
        }

        private List<string> ExclusionListLocked(ObjectKind kind)
        {
            if (!_exclusions.TryGetValue(kind, out var paths))
            {
                paths = new List<string>();
                _exclusions[kind] = paths;
            }

            return paths;
        }

        private ExclusionsList ExclusionsLocked()
        {
            var list = new ExclusionsList();

            foreach (var (kind, paths) in _exclusions.Where(e => e.Value.Count > 0))
            {
                var excluded = new ExcludedPaths { Type = kind };
                excluded.Paths.AddRange(paths);
                list.Exclusions.Add(excluded);
            }

            return list;
        }

        // a hash exclusion is the bare hash or, as the program sends it, "path|size|sha256"
        private bool IsExcludedLocked(string file, string sha256 = null)
        {
            if (_exclusions.TryGetValue(ObjectKind.File, out var files) && files.Contains(file, PathComparer))
            {
                return true;
            }

            if (sha256 != null && _exclusions.TryGetValue(ObjectKind.FileSha256, out var hashes) &&
                hashes.Any(hash => string.Equals(hash.Split('|')[^1], sha256, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (_exclusions.TryGetValue(ObjectKind.Folder, out var folders))
            {
                var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                return folders.Any(folder =>
                    file.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, comparison));
            }

            return false;
        }

        #endregion

        #region Definitions

        public Response StartDefinitionUpdate()
        {
            CancellationTokenSource cancel;

            lock (_lock)
            {
                if (!_features[FeatureType.DefUpdate])
                {
                    return Fail("Definition updates are turned off.");
                }

                if (_definitionUpdate != null)
                {
                    return Fail("A definition update is already running.");
                }

                cancel = _definitionUpdate = new CancellationTokenSource();
                _definitions.Status = ThreatDefUpdateStatus.UpdateRunning;
                _definitions.TotalProgress = 0;
                PublishLocked(DefinitionEvent(EventAction.Started));
            }

            _ = Task.Run(() => RunDefinitionUpdateAsync(cancel));
            return Ok();
        }

        public Response StopDefinitionUpdate()
        {
            lock (_lock)
            {
                if (_definitionUpdate == null)
                {
                    return Fail("No definition update is running.");
                }

                _definitionUpdate.Cancel();
                return Ok();
            }
        }

        /// <summary>
        /// Moves the update through its progress to the end; the stand-in has no definitions to download.
        /// </summary>
        private async Task RunDefinitionUpdateAsync(CancellationTokenSource cancel)
        {
            try
            {
                for (uint progress = 10; progress <= 100; progress += 10)
                {
                    await Task.Delay(200, cancel.Token).ConfigureAwait(false);

                    lock (_lock)
                    {
                        _definitions.TotalProgress = progress;
                        PublishLocked(DefinitionEvent(EventAction.Updating));
                    }
                }

                lock (_lock)
                {
                    _definitions.Status = ThreatDefUpdateStatus.UpdateSuccess;
                    _definitions.VersionStatus = ThreatDefinitionVersionStatus.UpToDate;
                    _definitionUpdate = null;
                    PublishLocked(DefinitionEvent(EventAction.Completed));
                }
            }
            catch (OperationCanceledException)
            {
                lock (_lock)
                {
                    _definitions.Status = ThreatDefUpdateStatus.UpdateCancelled;
                    _definitionUpdate = null;
                    PublishLocked(DefinitionEvent(EventAction.Cancelled));
                }
            }
            finally
            {
                cancel.Dispose();
            }
        }

        private ActivityEvent DefinitionEvent(EventAction action)
        {
            return NewEvent(ObserverKind.DefUpdateOp, action, Outcome.Succeeded, ObjectKind.Version, "definitions",
                (ActivityDataKeys.UpdateStatus, _definitions.Status.ToString()),
                (ActivityDataKeys.VersionStatus, _definitions.VersionStatus.ToString()),
                (ActivityDataKeys.Progress, _definitions.TotalProgress.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        #endregion

        #region Activity stream

        /// <summary>
        /// Opens an activity stream; it starts with the current agent status.
        /// </summary>
        public ChannelReader<ActivityEvent> Subscribe()
        {
            var channel = Channel.CreateUnbounded<ActivityEvent>();

            lock (_lock)
            {
                channel.Writer.TryWrite(StatusEvent(ComputeStatusLocked()));
                _subscribers.Add(channel);
            }

            return channel.Reader;
        }

        public void Unsubscribe(ChannelReader<ActivityEvent> reader)
        {
            lock (_lock)
            {
                _subscribers.RemoveAll(c => c.Reader == reader);
            }
        }

        private void PublishLocked(ActivityEvent activity)
        {
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryWrite(activity);
            }
        }

        private void CompleteSubscribersLocked()
        {
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryComplete();
            }

            _subscribers.Clear();
        }

        private static ActivityEvent NewEvent(ObserverKind observer, EventAction action, Outcome outcome,
            ObjectKind targetKind, string targetId, params (string Key, string Value)[] data)
        {
            var activity = new ActivityEvent
            {
                Observer = new ActivityEvent.Types.Observer { Kind = observer, Id = observer.ToString() },
                Action = action,
                Outcome = outcome,
                Completion = ActivityEvent.Types.Completion.Notify,
                Source = new ActivityEvent.Types.Object { Kind = ObjectKind.Agent, Id = "agent" },
                Target = new ActivityEvent.Types.Object { Kind = targetKind, Id = targetId ?? string.Empty },
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            foreach (var (key, value) in data)
            {
                activity.Data[key] = value ?? string.Empty;
            }

            return activity;
        }

        #endregion

        private static Response Ok()
        {
            return new Response { Response_ = ResponseCodes.Success };
        }

        private static Response Fail(string error, ResponseCodes code = ResponseCodes.Fail)
        {
            return new Response { Response_ = code, Error = error };
        }
    }
}
