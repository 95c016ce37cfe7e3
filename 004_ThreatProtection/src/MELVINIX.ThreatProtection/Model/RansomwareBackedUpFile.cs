/*
 * Describes a file record with id, group id, path and size, using the lowercase and snake_case
 * JSON names shown.
 */
using System.Text.Json.Serialization;

namespace MELVINIX.ThreatProtection.Model;

public class RansomwareBackedUpFile
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("groupid")]
    public string GroupId { get; set; }
    [JsonPropertyName("file_path")]
    public string FilePath { get; set; }
    [JsonPropertyName("size")]
    public long Size { get; set; }
}
