using System.Text.Json;
using MELVINIX.Common.Enums;

namespace MELVINIX.Common.Communication.NamedPipes;

/// <summary>
/// Base message envelope for named pipe communications
/// </summary>
public class PipeMessage
{
    /// <summary>
    /// Type of the message
    /// </summary>
    public MessageType MessageType { get; set; }

    /// <summary>
    /// Unique operation identifier
    /// </summary>
    public string OperationId { get; set; } = string.Empty;

    /// <summary>
    /// Correlation identifier for request-response pairing
    /// </summary>
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp when the message was created
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// JSON payload containing the actual message data
    /// </summary>
    public JsonElement Payload { get; set; }
}
