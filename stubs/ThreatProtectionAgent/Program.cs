// Stand-in for the threat-protection agent and its Windows service: starts the gRPC server on their pipes.
namespace ThreatProtectionAgent
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await using var host = await AgentHost.StartAsync();
            Console.WriteLine("Threat-protection agent stand-in listening on pipes {0} and {1}. Ctrl+C stops it.",
                host.AgentPipeName, host.ServicePipeName);
            await host.WaitForShutdownAsync();
        }
    }
}
