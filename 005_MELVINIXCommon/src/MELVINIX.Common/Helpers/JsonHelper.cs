using System.Text.Json;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// System.Text.Json helpers shared by the pipe messages and the web payloads.
/// </summary>
public static class JsonHelper
{
  public static string Serialize<T>(T value) => JsonSerializer.Serialize(value);

  public static JsonElement SerializeElement<T>(T value) => JsonSerializer.SerializeToElement(value);

  public static T? TryDeserializeJson<T>(string json) => TryDeserializeJson<T>(json, null);

  public static T? TryDeserializeJson<T>(string json, JsonSerializerOptions? options)
  {
    if (string.IsNullOrWhiteSpace(json))
    {
      return default;
    }

    try
    {
      return JsonSerializer.Deserialize<T>(json, options);
    }
    catch (JsonException)
    {
      return default;
    }
  }

  public static T? DeserializeOrDefault<T>(this JsonElement element, JsonSerializerOptions? options = null)
  {
    if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
    {
      return default;
    }

    try
    {
      return element.Deserialize<T>(options);
    }
    catch (JsonException)
    {
      return default;
    }
  }

  public static T DeserializeOrDefault<T>(this string json, T defaultValue) => TryDeserializeJson<T>(json) ?? defaultValue;
}
