// Stand-in for the threat-protection agent and its Windows service: the agent's gRPC service (the calls AgentClient makes).
using Grpc.Core;
using Tpservices;

namespace ThreatProtectionAgent
{
    internal sealed class AgentService : ZenvivioAgent.ZenvivioAgentBase
    {
        private readonly AgentState _state;

        public AgentService(AgentState state)
        {
            _state = state;
        }

        public override Task<Response> StopAgent(StopAgentRequest request, ServerCallContext context)
            => Run(() => _state.StopAgent(request.ClearLicense, "Stopped on request of a client."));

        public override Task<Response> ToggleFeature(FeatureState request, ServerCallContext context)
            => Run(() => _state.ToggleFeature(request));

        public override Task<Response> UpdateDefinitions(Empty request, ServerCallContext context)
            => Run(_state.StartDefinitionUpdate);

        public override Task<Response> StopDefinitionUpdate(Empty request, ServerCallContext context)
            => Run(_state.StopDefinitionUpdate);

        public override Task<Response> AddExcludedPaths(ExcludedPaths request, ServerCallContext context)
            => Run(() => _state.AddExclusions(new[] { request }));

        public override Task<Response> AddExclusions(ExclusionsList request, ServerCallContext context)
            => Run(() => _state.AddExclusions(request.Exclusions));

        public override Task<ExcludeReportIdResponse> AddReportedIdsToExclusions(ExcludeReportIdRequest request, ServerCallContext context)
            => Run(() => _state.ExcludeReportIds(request.ReportIds, add: true));

        public override Task<Response> RemoveExcludedPaths(ExcludedPaths request, ServerCallContext context)
            => Run(() => _state.RemoveExclusions(new[] { request }));

        public override Task<Response> RemoveExclusions(ExclusionsList request, ServerCallContext context)
            => Run(() => _state.RemoveExclusions(request.Exclusions));

        public override Task<ExcludeReportIdResponse> RemoveReportedIdsToExclusions(ExcludeReportIdRequest request, ServerCallContext context)
            => Run(() => _state.ExcludeReportIds(request.ReportIds, add: false));

        public override Task<ExclusionsList> GetExclusions(Empty request, ServerCallContext context)
            => Run(_state.GetExclusions);

        public override Task<ExcludedPaths> GetExcludedPaths(ExcludeType request, ServerCallContext context)
            => Run(() => _state.GetExcludedPaths(request.Type));

        public override async Task MonitorActivity(Empty request, IServerStreamWriter<ActivityEvent> responseStream, ServerCallContext context)
        {
            EnsureRunning();
            var reader = _state.Subscribe();

            try
            {
                await foreach (var activity in reader.ReadAllAsync(context.CancellationToken).ConfigureAwait(false))
                {
                    await responseStream.WriteAsync(activity).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // The client closed the stream.
            }
            finally
            {
                _state.Unsubscribe(reader);
            }
        }

        public override Task<Configurations> GetConfiguration(Empty request, ServerCallContext context)
            => Run(_state.GetConfiguration);

        public override Task<Response> SetConfiguration(Configurations request, ServerCallContext context)
            => Run(() => _state.SetConfiguration(request));

        public override Task<EnumerateResult> EnumerateQuarantine(EnumerateRequest request, ServerCallContext context)
            => Run(() => _state.GetQuarantine(request));

        public override Task<Response> DeleteQuarantine(DeleteQuarantineRequest request, ServerCallContext context)
            => Run(() => _state.DeleteQuarantine(request.Ids));

        public override Task<Response> RestoreQuarantine(RestoreQuarantineRequest request, ServerCallContext context)
            => Run(() => _state.RestoreQuarantine(request));

        public override Task<Response> ClearQuarantine(Empty request, ServerCallContext context)
            => Run(_state.ClearQuarantine);

        public override Task<Response> RestoreRansomProtectBackup(BackedUpFileRequest request, ServerCallContext context)
            => Run(() => _state.RestoreBackup(request));

        public override Task<BackedUpFileList> ListRansomProtectBackups(Empty request, ServerCallContext context)
            => Run(_state.GetBackups);

        public override Task<DetectionList> EnumerateDetectionList(EnumerateRequest request, ServerCallContext context)
            => Run(() => _state.GetDetections(request));

        public override Task<Response> ClearDetectionList(ClearDetectionRequest request, ServerCallContext context)
            => Run(() => _state.ClearDetections(request));

        public override Task<ScanSummary> GetScanSummary(ScanPeriod request, ServerCallContext context)
            => Run(() => _state.GetScanSummary(request));

        public override Task<Response> ClearScanSummary(Empty request, ServerCallContext context)
            => Run(_state.ClearScanSummary);

        public override Task<ScanHistoryList> GetScanHistory(ScanHistoryRequest request, ServerCallContext context)
            => Run(() => _state.GetScanHistory(request));

        public override Task<DetectionList> GetScanDetections(ScanId request, ServerCallContext context)
            => Run(() => _state.GetScanDetections(request));

        public override Task<LicenseState> GetLicenseState(LicenseStateRequest request, ServerCallContext context)
            => Run(_state.GetLicenseState);

        public override Task<LicenseState> SetLicense(LicenseSetRequest request, ServerCallContext context)
            => Run(() => _state.SetLicense(request));

        public override Task<Response> SetLogConfiguration(LogConfiguration request, ServerCallContext context)
            => Run(() => _state.SetLogConfiguration(request, agent: true));

        public override Task<QueryDiagnosticsResponse> QueryDiagnostics(QueryDiagnosticsRequest request, ServerCallContext context)
            => Run(() => _state.QueryDiagnostics(request.ClearCrash));

        public override Task<ScanCreateResponse> ScanCreate(ScanCreateRequest request, ServerCallContext context)
            => Run(() => _state.CreateScan(request));

        public override Task<Response> ScanStop(ScanId request, ServerCallContext context)
            => Run(() => _state.StopScan(request));

        public override Task<ScheduledScanList> ListScheduledScans(Empty request, ServerCallContext context)
            => Run(_state.GetScheduledScans);

        public override Task<Response> ScheduleScan(ScheduledScan request, ServerCallContext context)
            => Run(() => _state.ScheduleScan(request));

        public override Task<Response> RemoveScheduledScan(ScheduledScanId request, ServerCallContext context)
            => Run(() => _state.RemoveScheduledScan(request));

        public override Task<ScheduledScanInfo> GetScheduledScanInfo(Empty request, ServerCallContext context)
            => Run(_state.GetScheduledScanInfo);

        /// <summary>
        /// A stopped agent has no process to answer: its calls fail as an unreachable server does.
        /// </summary>
        private Task<T> Run<T>(Func<T> call)
        {
            EnsureRunning();
            return Task.FromResult(call());
        }

        private void EnsureRunning()
        {
            if (!_state.IsAgentRunning)
            {
                throw new RpcException(new Status(StatusCode.Unavailable, "The agent is not running."));
            }
        }
    }
}
