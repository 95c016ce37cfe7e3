// Stand-in for the orchestrator executable's pipe server: the project's own NamedPipeServer, made to run on Linux too.
using System.IO.Pipes;
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Constants;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Orchestrator;

/// <summary>
/// NamedPipeServer whose pipe is created without ACLs and in byte mode outside Windows
/// (there a .NET named pipe is the Unix socket /tmp/CoreFxPipe_&lt;name&gt;).
/// </summary>
public class StandInPipeServer : NamedPipeServer
{
    private NamedPipeServerStream? _listeningInstance;

    public StandInPipeServer(string pipeName, ILoggerProvider loggerProvider)
        : base(pipeName, loggerProvider)
    {
    }

    protected override NamedPipeServerStream CreatePipeServer()
    {
        if (OperatingSystem.IsWindows())
        {
            return base.CreatePipeServer();
        }

        // Outside Windows all instances of a pipe share one listening socket that closes with the last instance:
        // an idle instance kept for the server's lifetime keeps clients that connect between two clients waiting.
        _listeningInstance ??= CreateUnixPipeServer();
        return CreateUnixPipeServer();
    }

    public override void Dispose()
    {
        base.Dispose();
        _listeningInstance?.Dispose();
    }

    private NamedPipeServerStream CreateUnixPipeServer()
    {
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            PipeDefaults.BufferSize,
            PipeDefaults.BufferSize);
    }
}
