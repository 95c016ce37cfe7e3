// Stand-in for the threat-protection agent and its Windows service: the Windows service's gRPC service (the calls IService makes).
using Grpc.Core;
using Tpservices;

namespace ThreatProtectionAgent
{
    internal sealed class WindowsService : ZenvivioService.ZenvivioServiceBase
    {
        private readonly AgentState _state;

        public WindowsService(AgentState state)
        {
            _state = state;
        }

        public override Task<AgentStatus> GetAgentStatus(Empty request, ServerCallContext context)
        {
            return Task.FromResult(_state.GetAgentStatus());
        }

        public override Task<Response> StopAgent(StopRequest request, ServerCallContext context)
        {
            return Task.FromResult(_state.StopAgent(request.ClearLicense, "Stopped by the service on request of a client."));
        }

        public override Task<Response> SetLogConfiguration(LogConfiguration request, ServerCallContext context)
        {
            return Task.FromResult(_state.SetLogConfiguration(request, agent: false));
        }

        public override Task<Response> SetParentProcess(ParentProcessRequest request, ServerCallContext context)
        {
            return Task.FromResult(_state.SetParentProcess(request.ProcessId));
        }

        public override Task<QueryDiagnosticsResponse> QueryDiagnostics(QueryDiagnosticsRequest request, ServerCallContext context)
        {
            return Task.FromResult(_state.QueryDiagnostics(request.ClearCrash));
        }
    }
}
