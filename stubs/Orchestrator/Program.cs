// Stand-in for the orchestrator executable (CyviNor.Orchestrator.exe) that OrchestratorProcessManager starts:
// a single-instance console program serving the "CyviNor-VPN-Orchestrator" pipe.
using System.Runtime.InteropServices;
using MELVINIX.Common.Constants;
using MELVINIX.Common.Enums;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace MELVINIX.Orchestrator;

public static class Program
{
    private const string MutexName = @"Global\CyviNor-VPN-Orchestrator";

    /// <summary>
    /// Arguments (as OrchestratorProcessManager passes them): --log-path "dir" --auto-shutdown "True" --log-level "Debug" --app-name "name".
    /// Logs and the installed products file (managed-products.json) go to the log path (the temp folder when none is given).
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var options = ParseArguments(args);

        using var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            return (int)InstallerExitCode.MutexAlreadyAcquired;
        }

        var logDirectory = options.TryGetValue("--log-path", out var logPath) && !string.IsNullOrWhiteSpace(logPath)
            ? logPath
            : Path.Combine(Path.GetTempPath(), "CyviNor.Orchestrator");
        var autoShutdown = options.TryGetValue("--auto-shutdown", out var autoShutdownValue)
            && bool.TryParse(autoShutdownValue, out var isAutoShutdown) && isAutoShutdown;
        var logLevel = options.TryGetValue("--log-level", out var level) && Enum.TryParse<LogEventLevel>(level, true, out var parsedLevel)
            ? parsedLevel
            : LogEventLevel.Information;
        options.TryGetValue("--app-name", out var appName);

        // The starting process redirects the standard output without reading it: log to a file only
        Directory.CreateDirectory(logDirectory);
        var serilogLogger = new LoggerConfiguration()
            .MinimumLevel.Is(logLevel)
            .WriteTo.File(Path.Combine(logDirectory, "orchestrator.log"))
            .CreateLogger();
        using var loggerProvider = new SerilogLoggerProvider(serilogLogger, dispose: true);
        var logger = loggerProvider.CreateLogger("Orchestrator");
        logger.LogInformation("Orchestrator stand-in started (PID {ProcessId}) for {AppName}, auto-shutdown: {AutoShutdown}",
            Environment.ProcessId, appName ?? "(no app name)", autoShutdown);

        var store = new ProductStateStore(Path.Combine(logDirectory, "managed-products.json"));
        using var server = new StandInPipeServer(PipeDefaults.OrchestratorPipeName, loggerProvider);
        var standIn = new OrchestratorStandIn(server, store, autoShutdown, loggerProvider);

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            standIn.RequestExit("interrupted");
        };
        using var termination = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            standIn.RequestExit("terminated");
        });

        await server.StartAsync().ConfigureAwait(false);
        await standIn.Completion.ConfigureAwait(false);

        // Let the last answer leave the pipe before it closes
        await Task.Delay(200).ConfigureAwait(false);
        await server.StopAsync().ConfigureAwait(false);
        logger.LogInformation("Orchestrator stand-in stopped");
        return 0;
    }

    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--", StringComparison.Ordinal))
            {
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[args[i]] = hasValue ? args[++i] : "true";
            }
        }

        return options;
    }
}
