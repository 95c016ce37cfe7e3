/*
 * Writes an AppSettings object as JSON with its User property left out and every other top-level
 * property kept. Reading deserializes AppSettings with the given options and makes no change.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviNor.Settings.Converters
{
    /// <summary>
    /// Provides a way to write any new propeties to JSON, but ignore the User object
    /// </summary>
    public class NullifyUserSettingsJsonConverter : JsonConverter<AppSettings>
    {
        public override AppSettings Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<AppSettings>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, AppSettings value, JsonSerializerOptions options)
        {
            if (writer != null)
            {
                writer.WriteStartObject();
                // The value is serialized with default options, not the ones passed in, and then
                // re-parsed so each top-level property can be copied selectively. The match
                // against "User" is case-sensitive, and it works because default options keep the
                // C# property names.
                using (JsonDocument jsonDocument = JsonDocument.Parse(JsonSerializer.Serialize(value)))
                {
                    foreach (var jsonElement in jsonDocument.RootElement.EnumerateObject())
                    {
                        if (jsonElement.Name != $"{nameof(AppSettings.User)}")
                        {
                            jsonElement.WriteTo(writer);
                        }
                    }
                }

                writer.WriteEndObject();
            }
            else
            {
                throw new ArgumentNullException(nameof(writer));
            }
        }
    }
}
