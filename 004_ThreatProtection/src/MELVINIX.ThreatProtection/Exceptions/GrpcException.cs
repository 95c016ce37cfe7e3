/*
 * Wraps a gRPC RpcException in an application exception and keeps its status code, detail text and
 * trailers as properties. Only the RpcException constructor fills these; the other constructors
 * leave StatusCode at its default and RpcDetail and Trailers null. The message is built before the
 * base constructor runs.
 */
using Grpc.Core;

namespace MELVINIX.ThreatProtection.Exceptions;

public class GrpcException : Exception
{
    public StatusCode StatusCode { get; }
    public string RpcDetail { get; }
    public Metadata Trailers { get; }

    public GrpcException() {}
    public GrpcException(string message) : base(message) { }
    public GrpcException(string message, Exception innerException) : base(message, innerException) { }

    public GrpcException(RpcException rpcEx)
        : base(BuildMessage(rpcEx), rpcEx)
    {
        StatusCode = rpcEx.StatusCode;
        RpcDetail = rpcEx.Status.Detail;
        Trailers = rpcEx.Trailers;
    }

    /// <summary>
    /// Builds a message such as "gRPC Error: Unavailable - timeout" and adds a "Trailers: k=v, ..."
    /// line only when trailers exist. Binary trailer values are Base64-encoded, and null or empty
    /// trailers add nothing.
    /// </summary>
    private static string BuildMessage(RpcException ex)
    {
        var trailers = ex.Trailers?
            .Select(entry => $"{entry.Key}={(entry.IsBinary ? Convert.ToBase64String(entry.ValueBytes) : entry.Value)}")
            .ToArray();

        var trailersInfo = trailers is { Length: > 0 }
            ? "\nTrailers: " + string.Join(", ", trailers)
            : string.Empty;

        return $"gRPC Error: {ex.Status.StatusCode} - {ex.Status.Detail}{trailersInfo}";
    }
}
