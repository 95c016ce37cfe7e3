using System.IO.Pipes;
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.Common;

public class NamedPipeTests
{
    /// <summary>The Windows pipe (ACLs, message mode) cannot be made here: a plain byte-mode pipe of the same name.</summary>
    private sealed class LocalPipeServer(string pipeName) : NamedPipeServer(pipeName, NullLoggerProvider.Instance)
    {
        protected override NamedPipeServerStream CreatePipeServer() =>
            new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private static async Task<PipeMessage> RoundTripAsync(NamedPipeClient client, string correlationId)
    {
        var request = new PipeMessage { MessageType = MessageType.Request, CorrelationId = correlationId, OperationId = "op", Payload = JsonHelper.SerializeElement(correlationId) };
        return await client.SendMessageAndWaitForResponseAsync(request, 5000);
    }

    [Fact]
    public async Task Client_GetsCorrelatedReply_AndAgainAfterDisconnectAndReconnect()
    {
        var pipeName = "melvinix-test-" + Guid.NewGuid().ToString("N");
        using var server = new LocalPipeServer(pipeName);
        server.MessageReceived += async (_, message) =>
            await server.SendMessageAsync(new PipeMessage { MessageType = MessageType.Response, CorrelationId = message.CorrelationId, Payload = message.Payload });
        var clientGone = new TaskCompletionSource();
        server.ClientDisconnected += (_, _) => clientGone.TrySetResult();
        await server.StartAsync();

        using var client = new NamedPipeClient(pipeName, NullLoggerProvider.Instance, timeoutMs: 5000);
        await client.ConnectAsync();
        var reply = await RoundTripAsync(client, "first");
        Assert.Equal(MessageType.Response, reply.MessageType);
        Assert.Equal("first", reply.CorrelationId);

        client.Disconnect();
        // on Linux the old listening socket takes a moment to be replaced by the next one
        await clientGone.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        await client.ConnectAsync(5000, 10);
        reply = await RoundTripAsync(client, "second");
        Assert.Equal("second", reply.CorrelationId);
    }

    [Fact]
    public async Task Server_DecodesACharacterSplitAcrossTwoReads()
    {
        var pipeName = "melvinix-test-" + Guid.NewGuid().ToString("N");
        using var server = new LocalPipeServer(pipeName);
        var received = new TaskCompletionSource<PipeMessage>();
        server.MessageReceived += (_, message) => received.TrySetResult(message);
        await server.StartAsync();

        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        byte[] message = System.Text.Encoding.UTF8.GetBytes("{\"CorrelationId\":\"José\"}\n");
        int split = Array.IndexOf(message, (byte)0xC3) + 1;
        await client.WriteAsync(message.AsMemory(0, split));
        await client.FlushAsync();
        await Task.Delay(300);
        await client.WriteAsync(message.AsMemory(split));

        Assert.Equal("José", (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).CorrelationId);
    }

    [Fact]
    public async Task Server_StartAgainAfterStop_IsRefusedAndStaysStopped()
    {
        using var server = new LocalPipeServer("melvinix-test-" + Guid.NewGuid().ToString("N"));
        await server.StartAsync();
        await server.StopAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(server.StartAsync);
        Assert.False(server.IsRunning);
    }
}
