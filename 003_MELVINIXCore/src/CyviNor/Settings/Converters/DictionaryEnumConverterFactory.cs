/*
 * Serializes a Dictionary<TKey, TValue> whose key type is an enum as a JSON object, with each enum
 * member name as a property name. CanConvert accepts only closed Dictionary<,> types whose first
 * type argument is an enum. CreateConverter then builds a DictionaryEnumConverterInner closed over
 * the same key and value types and passes it the options. The inner converter reads each property
 * name back into the enum, trying an exact-case match before a case-insensitive one. It hands each
 * value to the converter the options already hold for the value type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviNor.Settings.Converters
{
    /// <summary>
    ///  A generic Dictionary Converter that does convert to and from
    /// </summary>
    public class DictionaryEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            if (typeToConvert == null)
            {
                throw new ArgumentNullException(nameof(typeToConvert));
            }

            if (!typeToConvert.IsGenericType)
            {
                return false;
            }

            // Only Dictionary<,> itself qualifies, so other dictionary types such as
            // SortedDictionary<,> are rejected here.
            if (typeToConvert.GetGenericTypeDefinition() != typeof(Dictionary<,>))
            {
                return false;
            }

            return typeToConvert.GetGenericArguments()[0].IsEnum;
        }

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            var keyType = type.GetGenericArguments()[0];
            var valueType = type.GetGenericArguments()[1];

            // Reflection is needed because the key and value types are known only at run time; it
            // matches the public instance constructor that takes JsonSerializerOptions.
            var converter = (JsonConverter)Activator.CreateInstance(
                typeof(DictionaryEnumConverterInner<,>).MakeGenericType(
                    new[] { keyType, valueType }),
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                args: new object[] { options },
                culture: null);

            return converter;
        }

        private class DictionaryEnumConverterInner<TKey, TValue> :
            JsonConverter<Dictionary<TKey, TValue>>
            where TKey : struct, Enum
        {
            /// <summary>
            /// Looked up once per converter instance and reused for every value in both Read and
            /// Write.
            /// </summary>
            private readonly JsonConverter<TValue> _valueConverter;
            private Type _keyType;
            private Type _valueType;

            public DictionaryEnumConverterInner(JsonSerializerOptions options)
            {
                // For performance, use the existing converter.
                _valueConverter = (JsonConverter<TValue>)options.GetConverter(typeof(TValue));

                // Cache the enum type.
                _keyType = typeof(TKey);
                _valueType = typeof(TValue);
            }

            public override Dictionary<TKey, TValue> Read(
                 ref Utf8JsonReader reader,
                 Type typeToConvert,
                 JsonSerializerOptions options)
            {
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    throw new JsonException();
                }

                var dictionary = new Dictionary<TKey, TValue>();

                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                    {
                        return dictionary;
                    }

                    // Get the key.
                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        throw new JsonException();
                    }

                    // Two names that resolve to the same member, such as "Red" and "red", make the
                    // later dictionary Add throw ArgumentException, so duplicate keys are rejected
                    // rather than overwritten.
                    string propertyName = reader.GetString();

                    // For an enum with a member Red, "Red" matches on the first try and "red" on
                    // the second, while "Blue" fails both and throws. Enum.TryParse also accepts
                    // numeric strings, so "0" yields the value 0 even if no member defines it.
                    if (!Enum.TryParse(propertyName, false, out TKey key) && !Enum.TryParse(propertyName, true, out key))
                    {
                        throw new JsonException($"Unable to convert \"{propertyName}\" to Enum \"{_keyType}\".");
                    }

                    // Get the value.
                    TValue v;
                    if (_valueConverter != null)
                    {
                        // The reader is still on the property name, so it must move onto the value
                        // before the value converter runs; without this the converter would
                        // receive the property-name token.
                        reader.Read();
                        v = _valueConverter.Read(ref reader, _valueType, options);
                    }
                    else
                    {
                        v = JsonSerializer.Deserialize<TValue>(ref reader, options);
                    }

                    // Add to dictionary.
                    dictionary.Add(key, v);
                }

                // This is reached only when the input ends before the closing brace, so a
                // truncated object is rejected instead of being returned partly filled.
                throw new JsonException();
            }

            public override void Write(
                Utf8JsonWriter writer,
                Dictionary<TKey, TValue> value,
                JsonSerializerOptions options)
            {
                writer.WriteStartObject();

                foreach (KeyValuePair<TKey, TValue> pair in value)
                {
                    // Keys are written with the enum's ToString so that Read can parse them back
                    // by name; a flags combination is written as "A, B", which TryParse also
                    // accepts.
                    writer.WritePropertyName(pair.Key.ToString());

                    if (_valueConverter != null)
                    {
                        _valueConverter.Write(writer, pair.Value, options);
                    }
                    else
                    {
                        JsonSerializer.Serialize(writer, pair.Value, options);
                    }
                }

                writer.WriteEndObject();
            }
        }
    }
}
