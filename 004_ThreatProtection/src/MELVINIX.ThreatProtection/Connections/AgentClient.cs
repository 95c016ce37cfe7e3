/*
 * Wraps a generated gRPC client for the agent service behind the IAgent interface. Each interface
 * call becomes one RPC, either unary or a single server stream, and the agent's reply is returned
 * unchanged. Most methods either forward a protobuf message the caller built, or first pack plain
 * arguments into a request message. One process-wide instance is built lazily through GetInstance.
 * PipeName and CreateClient are overrides handed to the Transport base class, which holds the
 * Client property every call goes through. No RPC error is caught here, so failures and
 * cancellations reach the caller as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.Collections;
using Grpc.Core;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection.Helpers;
using Tpservices;
using LogLevel = Serilog.Events.LogEventLevel;

namespace MELVINIX.ThreatProtection.Connections
{
    /// <summary>
    /// Provides client gRPC connection to ZENVIVIO agent.
    /// </summary>
    internal class AgentClient : Transport<ZenvivioAgent.ZenvivioAgentClient>, MELVINIX.ThreatProtection.Interfaces.IAgent
    {
        /// <summary>
        /// The constructor is private, so GetInstance is the only way to get an instance, and the
        /// logger comes from the provider passed to that first creating call.
        /// </summary>
        private AgentClient(Microsoft.Extensions.Logging.ILoggerProvider loggerProvider)
        {
            _logger = loggerProvider.CreateLogger(nameof(AgentClient));
        }

        /// <summary>
        /// Stays null until the first GetInstance call. After that it holds the single shared Lazy
        /// that every later call reads.
        /// </summary>
        private static Lazy<AgentClient>? _instance;

        public static AgentClient GetInstance(Microsoft.Extensions.Logging.ILoggerProvider loggerProvider)
        {
            // The provider captured here is the one from the call that assigns the field.
            // Providers passed on any later call are ignored, because the existing Lazy is reused.
            _instance ??= new Lazy<AgentClient>(() =>
            {
                return new AgentClient(loggerProvider);
            }, LazyThreadSafetyMode.ExecutionAndPublication);

            // ExecutionAndPublication lets the factory run at most once for this Lazy, so every
            // caller reading it gets the same AgentClient.
            return _instance.Value;
        }

        /// <summary>
        /// Gives the base transport the pipe name it connects to, taken from the shared Strings
        /// constants.
        /// </summary>
        public override string PipeName => Strings.AgentPipeName;

        public async Task<Response> StopAgentAsync(CancellationToken token)
        {
            return await Client.StopAgentAsync(new StopAgentRequest(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ToggleFeatureAsync(FeatureType featureType, bool enabled, CancellationToken token)
        {
            // Enabling and disabling use the same RPC; the direction is carried only by the Active
            // flag, e.g. enabled=false asks the agent to turn the feature off.
            var state = new FeatureState
            {
                Feature = featureType,
                Active = enabled
            };

            return await Client.ToggleFeatureAsync(state, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> StartUpdateAsync(CancellationToken token)
        {
            // Starting an update maps to the UpdateDefinitions RPC. The request body is empty, so
            // the agent decides what to update.
            return await Client.UpdateDefinitionsAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> StopUpdateAsync(CancellationToken token)
        {
            return await Client.StopDefinitionUpdateAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ExcludePathsAsync(ExcludedPaths paths, CancellationToken token)
        {
            return await Client.AddExcludedPathsAsync(paths, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ExcludeAsync(ExclusionsList list, CancellationToken token)
        {
            return await Client.AddExclusionsAsync(list, cancellationToken: token).ConfigureAwait(false);
        }

        /// <summary>
        /// This overload excludes by report id and returns its own response type, unlike the path
        /// and list overloads, which return a plain Response.
        /// </summary>
        public async Task<ExcludeReportIdResponse> ExcludeAsync(ExcludeReportIdRequest request, CancellationToken token)
        {
            return await Client.AddReportedIdsToExclusionsAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> RemoveExcludedPathsAsync(ExcludedPaths paths, CancellationToken token)
        {
            return await Client.RemoveExcludedPathsAsync(paths, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> RemoveExclusionsAsync(ExclusionsList list, CancellationToken token)
        {
            return await Client.RemoveExclusionsAsync(list, cancellationToken: token).ConfigureAwait(false);
        }
        /// <summary>
        /// Mirrors the report-id ExcludeAsync overload, going through the
        /// RemoveReportedIdsToExclusions RPC.
        /// </summary>
        public async Task<ExcludeReportIdResponse> RemoveExclusionsAsync(ExcludeReportIdRequest request, CancellationToken token)
        {
            return await Client.RemoveReportedIdsToExclusionsAsync(request, cancellationToken: token).ConfigureAwait(false);
        }
        public async Task<ExclusionsList> GetExclusionsAsync(CancellationToken token)
        {
            return await Client.GetExclusionsAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        /// <summary>
        /// Despite sharing a name with the parameterless overload, this one calls GetExcludedPaths
        /// and returns only the paths of the requested exclusion type.
        /// </summary>
        public async Task<ExcludedPaths> GetExclusionsAsync(ExcludeType type, CancellationToken token)
        {
            return await Client.GetExcludedPathsAsync(type, cancellationToken: token).ConfigureAwait(false);
        }

        /// <summary>
        /// [EnumeratorCancellation] lets a token supplied through WithCancellation reach this
        /// method. That token then cancels both the call and the stream reads.
        /// </summary>
        public async IAsyncEnumerable<ActivityEvent> MonitorActivityAsync([EnumeratorCancellation] CancellationToken token)
        {
            // The using ties the server-stream call to the enumerator, so it is disposed when
            // enumeration finishes, throws, or the consumer stops early.
            using var call = Client.MonitorActivity(new Empty(), cancellationToken: token);

            // Events are yielded one at a time as they arrive, and enumeration ends when the agent
            // closes the stream.
            await foreach (var item in call.ResponseStream.ReadAllAsync(token))
            {
                yield return item;
            }
        }

        public async Task<Configurations> GetConfigurationAsync(CancellationToken token)
        {
            return await Client.GetConfigurationAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> SetConfigurationAsync(Configurations configurations, CancellationToken token)
        {
            return await Client.SetConfigurationAsync(configurations, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<EnumerateResult> GetQuarantineItemsAsync(uint index, uint count, CancellationToken token)
        {
            // index and count are passed unchanged as StartIndex and Count, so paging rules and
            // out-of-range handling belong to the agent. For example, index 20 with count 10 asks
            // for the ten-item window starting at position 20.
            var request = new EnumerateRequest()
            {
                StartIndex = index,
                Count = count,
            };

            return await Client.EnumerateQuarantineAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> DeleteQuarantineAsync(string[] quarantineIds, CancellationToken token)
        {
            var request = new DeleteQuarantineRequest();
            // The ids are copied into the repeated field. An empty array sends a request with no
            // ids, and nothing here rejects it.
            request.Ids.AddRange(quarantineIds);
            return await Client.DeleteQuarantineAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> RestoreQuarantineAsync(string quarantineId,
                                                           bool overwriteIfExist,
                                                           bool deleteAfterRestore,
                                                           string restorePath,
                                                           bool exclude,
                                                           CancellationToken token)
        {
            // Each restore option maps one-to-one onto a request field. Whether to overwrite,
            // delete the quarantined copy or add an exclusion is left for the agent to apply.
            var request = new RestoreQuarantineRequest()
            {
                Id = quarantineId,
                OverwriteIfFileExist = overwriteIfExist,
                DeleteQuarantineAfterRestore = deleteAfterRestore,
                RestorePath = restorePath,
                ExcludeOnRestore = exclude
            };

            return await Client.RestoreQuarantineAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

#pragma warning disable CS0618 // Type or member is obsolete
        public async Task<Response> RestoreRansomProtectBackupAsync(string groupId, CancellationToken token)
#pragma warning restore CS0618 // Type or member is obsolete
        {
            // Overwrite is always sent as true, so callers cannot ask for a restore that keeps
            // existing files.
            var request = new BackedUpFileRequest()
            {
                GroupId = groupId,
                Overwrite = true,
            };

            return await Client.RestoreRansomProtectBackupAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

#pragma warning disable CS0618 // Type or member is obsolete
        public async Task<BackedUpFileList> ListRansomProtectBackupsAsync(CancellationToken token)
#pragma warning restore CS0618 // Type or member is obsolete
        {
            return await Client.ListRansomProtectBackupsAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<DetectionList> GetDetectedItemsAsync(uint index, uint count, CancellationToken token)
        {
            // Uses the same EnumerateRequest paging shape as the quarantine listing. Both values
            // pass through unchanged.
            var request = new EnumerateRequest
            {
                StartIndex = index,
                Count = count
            };

            return await Client.EnumerateDetectionListAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<ScanSummary> GetScanSummaryAsync(long startTimestamp, uint interval, CancellationToken token)
        {
            // The start timestamp and interval are forwarded as given. Their units are defined by
            // the agent, not here.
            var request = new ScanPeriod
            {
                Start = startTimestamp,
                Interval = interval
            };

            return await Client.GetScanSummaryAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<ScanHistoryList> GetScanHistoryAsync(int limit, int offset, CancellationToken token)
        {
            // Unlike the index/count methods, this takes limit first and offset second. Swapping
            // the arguments at a call site would still compile.
            var request = new ScanHistoryRequest
            {
                Limit = limit,
                Offset = offset,
            };

            return await Client.GetScanHistoryAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<DetectionList> GetScanDetectionsAsync(string scanId, CancellationToken token)
        {
            var request = new ScanId
            {
                Id = scanId
            };

            return await Client.GetScanDetectionsAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<LicenseState> GetLicenseAsync(CancellationToken token)
        {
            return await Client.GetLicenseStateAsync(new LicenseStateRequest(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<LicenseState> SetLicenseAsync(bool isLicensed, double duration, string accessToken, CancellationToken token)
        {
            // The cast to long truncates toward zero, e.g. a duration of 2.9 is sent as 2.
            // ValidateToken is always false, so callers cannot ask the agent to validate the
            // token.
            var request = new LicenseSetRequest
            {
                Licensed = isLicensed,
                Duration = (long)duration,
                UrlScanAccessToken = accessToken,
                ValidateToken = false
            };

            return await Client.SetLicenseAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ClearDetectionListAsync(ClearDetectionRequest request, CancellationToken token)
        {
            return await Client.ClearDetectionListAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ClearScanSummaryAsync(CancellationToken token)
        {
            return await Client.ClearScanSummaryAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ClearQuarantineAsync(CancellationToken token)
        {
            return await Client.ClearQuarantineAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> SetLogConfigurationAsync(LogLevel logLevel, CancellationToken token)
        {
            // LogLevel here is Serilog's LogEventLevel, and Convert from the helpers maps it to
            // the protobuf level the agent expects.
            var logConfiguration = new LogConfiguration()
            {
                Level = logLevel.Convert()
            };

            return await Client.SetLogConfigurationAsync(logConfiguration, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<QueryDiagnosticsResponse?> GetDiagnosticsInformationAsync(bool clearCrash, CancellationToken token)
        {
            // clearCrash is forwarded so that the same query can also ask the agent to clear its
            // crash data.
            var request = new QueryDiagnosticsRequest
            {
                ClearCrash = clearCrash
            };

            return await Client.QueryDiagnosticsAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        /// <summary>
        /// The request is built by the caller and forwarded as is. The response carries whatever
        /// the agent reports about the new scan.
        /// </summary>
        public async Task<ScanCreateResponse> ScanCreateAsync(ScanCreateRequest request, CancellationToken token)
        {
            return await Client.ScanCreateAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ScanStopAsync(ScanId scanId, CancellationToken token)
        {
            return await Client.ScanStopAsync(scanId, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<ScheduledScanList> GetScheduledScansAsync(CancellationToken token)
        {
            return await Client.ListScheduledScansAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> ScheduleScansAsync(ScheduledScan request, CancellationToken token)
        {
            return await Client.ScheduleScanAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> RemoveScheduledScanAsync(ScheduledScanId id, CancellationToken token)
        {
            return await Client.RemoveScheduledScanAsync(id, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<ScheduledScanInfo> GetScheduledScanInfoAsync(CancellationToken token)
        {
            return await Client.GetScheduledScanInfoAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        /// <summary>
        /// Called by the base transport with a channel, this wraps it in the typed stub that backs
        /// the Client property used by every method above.
        /// </summary>
        protected override ZenvivioAgent.ZenvivioAgentClient CreateClient(Grpc.Net.Client.GrpcChannel channel)
        {
            return new ZenvivioAgent.ZenvivioAgentClient(channel);
        }
    }
}
