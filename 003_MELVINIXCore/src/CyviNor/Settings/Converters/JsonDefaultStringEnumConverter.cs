/*
 * Reads an enum from a JSON string by member name, trying exact case before ignoring case, and
 * writes it back as its name string. Empty input throws unless _isNullable is set. A non-empty
 * name that matches no member yields default rather than an error.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviNor.Settings.Converters
{
    /// <summary>
    /// A JSON Converter for Enums
    /// This is needed because DefaultStringEnumConverter is not supported in System.Text.Json yet
    /// </summary>
    /// <typeparam name="TEnum"></typeparam>
    public class JsonDefaultStringEnumConverter<TEnum> :
        JsonConverter<TEnum> where TEnum : struct, IConvertible
    {
        private readonly bool _isNullable;

        public JsonDefaultStringEnumConverter()
        {
            _isNullable = Nullable.GetUnderlyingType(typeof(TEnum)) != null;
        }
        public override TEnum Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // GetString accepts only a string or null token, so a numeric token makes it throw
            // instead of being parsed as a value.
            var enumString = reader.GetString();
            if (_isNullable && string.IsNullOrEmpty(enumString))
            {
                return default;
            }

            if (string.IsNullOrEmpty(enumString))
            {
                throw new InvalidEnumArgumentException($"A value must be provided for non-nullable enum property of type {typeof(TEnum).FullName}");
            }

            // For an enum with a member Udp, "udp" fails the first parse and succeeds on the
            // second. "xyz" fails both, and the method returns default, which is the value 0.
            if (!Enum.TryParse(enumString, false, out TEnum enumValue) && !Enum.TryParse(enumString, true, out enumValue))
            {
                return default;
            }

            return enumValue;
        }

        public override void Write(
            Utf8JsonWriter writer,
            TEnum value,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
