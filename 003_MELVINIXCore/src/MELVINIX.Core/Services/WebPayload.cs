using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using MELVINIX.Common.Enums;

namespace MELVINIX.Core.Services;

/// <summary>
/// A message the browser extension sends over the URL-protocol pipe: who sent it, for whom, the data for the handlers,
/// and the products whose handlers are to process the data.
/// </summary>
public class WebPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("target")]
    public string Target { get; set; }

    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }

    [JsonPropertyName("handlers")]
    public List<ProductAccess> Handlers { get; set; } = new List<ProductAccess>();
}
