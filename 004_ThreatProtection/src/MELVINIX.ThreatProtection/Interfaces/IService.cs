/*
 * Declares the service-side calls: reading agent status, stopping the agent with a StopRequest,
 * setting the log level and the parent process id, and querying diagnostics, each with a
 * CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using Serilog.Events;
using Tpservices;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IService : IConnection
    {
        Task<AgentStatus> GetAgentStatusAsync(CancellationToken token);
        Task<Response> StopAgentAsync(StopRequest request, CancellationToken token);
        Task<Response> SetLogConfigurationAsync(LogEventLevel logLevel, CancellationToken token);
        Task<Response> SetParentProcessAsync(int processId, CancellationToken token);
        Task<QueryDiagnosticsResponse> GetDiagnosticsInformationAsync(bool clearCrash, CancellationToken token);
    }
}
