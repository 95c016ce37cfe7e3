using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// The browser extension's messages over the URL-protocol pipe, routed by WebMessageHandler to the handlers they name.
/// </summary>
public class WebMessageHandlerTests
{
    /// <summary>The Windows pipe (ACLs, message mode) cannot be made here: a plain byte-mode pipe of the same name.</summary>
    private sealed class LocalWebMessageHandler(IEnumerable<IWebMessageHandler> handlers) : WebMessageHandler(NullLoggerProvider.Instance, handlers)
    {
        protected override NamedPipeServerStream CreatePipeServer() =>
            new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private sealed class RecordingHandler(ProductAccess productAccess) : IWebMessageHandler
    {
        public TaskCompletionSource<JsonElement> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ProductAccess ProductAccess => productAccess;

        public Task HandleAsync(JsonElement data)
        {
            Received.TrySetResult(data.Clone());
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task MessageOverTheUrlProtocolPipe_ReachesTheHandlersItNames_Only()
    {
        var secureBrowser = new RecordingHandler(ProductAccess.SecureBrowser);
        var webProtection = new RecordingHandler(ProductAccess.WebProtection);
        using var server = new LocalWebMessageHandler(new IWebMessageHandler[] { secureBrowser, webProtection });
        Assert.Equal(Strings.UrlProtocolPipeName, server.PipeName);
        await server.StartAsync();

        using var client = new NamedPipeClientStream(".", Strings.UrlProtocolPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        const string message = """{"source":"extension","target":"app","handlers":["SecureBrowser","LiveDrive"],"data":{"operation":"OpenSecureBrowser","securedUrl":"abc"}}""";
        await client.WriteAsync(Encoding.UTF8.GetBytes(message + "\n"));
        await client.FlushAsync();

        var data = await secureBrowser.Received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("OpenSecureBrowser", data.GetProperty("operation").GetString());
        Assert.Equal("abc", data.GetProperty("securedUrl").GetString());
        Assert.False(webProtection.Received.Task.IsCompleted);

        await server.StopAsync();
    }
}
