// Stand-in for the threat-protection agent and its Windows service: hosts both gRPC services on their pipes.
using MELVINIX.Assets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ThreatProtectionAgent
{
    /// <summary>
    /// The running stand-in: the agent service on one pipe, the Windows service on the other.
    /// On Windows the pipes are named pipes; elsewhere a .NET named pipe client connects to the
    /// Unix socket <c>{temp}/CoreFxPipe_{name}</c>, so the stand-in listens there.
    /// </summary>
    public sealed class AgentHost : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly AgentState _state;

        private AgentHost(WebApplication app, AgentState state, string agentPipeName, string servicePipeName)
        {
            _app = app;
            _state = state;
            AgentPipeName = agentPipeName;
            ServicePipeName = servicePipeName;
        }

        public string AgentPipeName { get; }

        public string ServicePipeName { get; }

        /// <summary>
        /// Builds and starts the stand-in on the given pipe names (the client's names when none are given).
        /// </summary>
        public static async Task<AgentHost> StartAsync(string agentPipeName = null, string servicePipeName = null,
            LogLevel minimumLogLevel = LogLevel.Warning)
        {
            agentPipeName ??= Strings.AgentPipeName;
            servicePipeName ??= Strings.ServicePipeName;

            var state = new AgentState();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(minimumLogLevel);
            builder.Services.AddGrpc();
            builder.Services.AddSingleton(state);
            if (OperatingSystem.IsWindows())
            {
                builder.WebHost.UseNamedPipes();
            }

            builder.WebHost.ConfigureKestrel(options =>
            {
                Listen(options, agentPipeName);
                Listen(options, servicePipeName);
            });

            var app = builder.Build();
            app.MapGrpcService<AgentService>();
            app.MapGrpcService<WindowsService>();

            await app.StartAsync().ConfigureAwait(false);
            state.Start();

            return new AgentHost(app, state, agentPipeName, servicePipeName);
        }

        public Task WaitForShutdownAsync()
        {
            return _app.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            _state.Dispose();
            await _app.StopAsync().ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);

            if (!OperatingSystem.IsWindows())
            {
                File.Delete(SocketPath(AgentPipeName));
                File.Delete(SocketPath(ServicePipeName));
            }
        }

        private static void Listen(KestrelServerOptions options, string pipeName)
        {
            if (OperatingSystem.IsWindows())
            {
                options.ListenNamedPipe(pipeName, listen => listen.Protocols = HttpProtocols.Http2);
                return;
            }

            var path = SocketPath(pipeName);

            // A socket file left by an earlier run that ended without cleaning up would block the bind.
            File.Delete(path);
            options.ListenUnixSocket(path, listen => listen.Protocols = HttpProtocols.Http2);
        }

        private static string SocketPath(string pipeName)
        {
            return Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }
    }
}
