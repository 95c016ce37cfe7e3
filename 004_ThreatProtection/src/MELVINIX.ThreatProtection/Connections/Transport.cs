using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Net.Client;
using MELVINIX.ThreatProtection.Interfaces;
using Microsoft.Extensions.Logging;

namespace MELVINIX.ThreatProtection.Connections
{
    /// <summary>
    /// gRPC channel to a local named pipe. The channel and the client are made on first use and again after
    /// <see cref="Dispose"/>, so the same instance can be used after a stop and a new start.
    /// </summary>
    internal abstract class Transport<TClient> : IConnection where TClient : class
    {
        private const int PipeConnectTimeoutMs = 5000;

        private readonly object _channelLock = new object();
        private GrpcChannel _channel;
        private TClient _client;

        protected ILogger _logger;

        public event EventHandler<Exception> ConnectionFailed;

        public abstract string PipeName { get; }

        protected TClient Client
        {
            get
            {
                lock (_channelLock)
                {
                    if (_client == null)
                    {
                        _channel = CreateChannel();
                        _client = CreateClient(_channel);
                    }

                    return _client;
                }
            }
        }

        protected abstract TClient CreateClient(GrpcChannel channel);

        public void Dispose()
        {
            lock (_channelLock)
            {
                _channel?.Dispose();
                _channel = null;
                _client = null;
            }
        }

        private GrpcChannel CreateChannel()
        {
            var handler = new SocketsHttpHandler
            {
                ConnectCallback = ConnectToPipeAsync
            };

            // The address only names the HTTP/2 authority; every connection goes through the pipe.
            return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
            {
                HttpHandler = handler,
                DisposeHttpClient = true
            });
        }

        private async ValueTask<Stream> ConnectToPipeAsync(SocketsHttpConnectionContext context, CancellationToken token)
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                await pipe.ConnectAsync(PipeConnectTimeoutMs, token).ConfigureAwait(false);
                return pipe;
            }
            catch (Exception ex)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                _logger?.LogError(ex, "Unable to connect to pipe {PipeName}", PipeName);
                ConnectionFailed?.Invoke(this, ex);
                throw;
            }
        }
    }
}
