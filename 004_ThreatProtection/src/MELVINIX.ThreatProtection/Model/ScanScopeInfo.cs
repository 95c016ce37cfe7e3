/*
 * Lists scan paths; empty rather than null when JSON omits "paths".
 */
using System.Text.Json.Serialization;

namespace MELVINIX.ThreatProtection.Model;

public class ScanScopeInfo
{
    [JsonPropertyName("paths")]
    public string[] Paths { get; set; } = Array.Empty<string>();
}
