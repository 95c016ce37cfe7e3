/*
 * Holds the current and previous agent service status, with optional error codes, and formats them
 * on one line.
 */
using MELVINIX.ThreatProtection.Enums;

namespace MELVINIX.ThreatProtection.Model;

public class StatusInfo
{
    /// <summary>
    /// Setters are internal, so only this assembly can change the status.
    /// </summary>
    public AgentServiceStatus Current { get; internal set; }
    public AgentServiceStatus Previous { get; internal set; }
    public AgentServiceErrorCodes? ErrorCode { get; internal set; }
    public int? InternalErrorCode { get; internal set; }

    public override string ToString()
    {
        // The $$ raw string needs double braces for interpolation; null error codes print as empty
        // text.
        return $$"""
                 Current={{Current}}, Previous={{Previous}}, ErrorCode={{ErrorCode}}, InternalErrorCode={{InternalErrorCode}}
                 """;
    }
}
