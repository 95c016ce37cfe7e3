/*
 * Describes a process by pid, parent pid and path, bound to snake_case JSON names for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace MELVINIX.ThreatProtection.Model;

public class RansomwareAdditionalProcess
{
    [JsonPropertyName("pid")]
    public long Pid { get; set; }
    [JsonPropertyName("parent_pid")]
    public long ParentPid { get; set; }
    [JsonPropertyName("process_path")]
    public string ProcessPath { get; set; }
}
