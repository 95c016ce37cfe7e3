using System;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection.Helpers;
using Tpservices;
using LogLevel = Serilog.Events.LogEventLevel;

namespace MELVINIX.ThreatProtection.Connections
{
    /// <summary>
    /// Provides client gRPC connection to the threat protection Windows service.
    /// </summary>
    internal class ServiceClient : Transport<ZenvivioService.ZenvivioServiceClient>, MELVINIX.ThreatProtection.Interfaces.IService
    {
        private ServiceClient(Microsoft.Extensions.Logging.ILoggerProvider loggerProvider)
        {
            _logger = loggerProvider.CreateLogger(nameof(ServiceClient));
        }

        private static Lazy<ServiceClient>? _instance;

        public static ServiceClient GetInstance(Microsoft.Extensions.Logging.ILoggerProvider loggerProvider)
        {
            _instance ??= new Lazy<ServiceClient>(() =>
            {
                return new ServiceClient(loggerProvider);
            }, LazyThreadSafetyMode.ExecutionAndPublication);

            return _instance.Value;
        }

        public override string PipeName => Strings.ServicePipeName;

        public async Task<AgentStatus> GetAgentStatusAsync(CancellationToken token)
        {
            return await Client.GetAgentStatusAsync(new Empty(), cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> StopAgentAsync(StopRequest request, CancellationToken token)
        {
            return await Client.StopAgentAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> SetLogConfigurationAsync(LogLevel logLevel, CancellationToken token)
        {
            var logConfiguration = new LogConfiguration()
            {
                Level = logLevel.Convert()
            };

            return await Client.SetLogConfigurationAsync(logConfiguration, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<Response> SetParentProcessAsync(int processId, CancellationToken token)
        {
            var request = new ParentProcessRequest
            {
                ProcessId = processId
            };

            return await Client.SetParentProcessAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        public async Task<QueryDiagnosticsResponse> GetDiagnosticsInformationAsync(bool clearCrash, CancellationToken token)
        {
            var request = new QueryDiagnosticsRequest
            {
                ClearCrash = clearCrash
            };

            return await Client.QueryDiagnosticsAsync(request, cancellationToken: token).ConfigureAwait(false);
        }

        protected override ZenvivioService.ZenvivioServiceClient CreateClient(Grpc.Net.Client.GrpcChannel channel)
        {
            return new ZenvivioService.ZenvivioServiceClient(channel);
        }
    }
}
