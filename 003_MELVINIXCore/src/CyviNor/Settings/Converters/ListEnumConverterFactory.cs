/*
 * Serializes a List<T> whose element type is an enum. CanConvert picks closed List<> types with an
 * enum element, and CreateConverter builds a ListConverterInner for that element type through its
 * options constructor. Reading takes the whole array in one pass and accepts each element either
 * as a member name or as a number. Writing hands each element to the converter the options hold
 * for the enum, so the output form follows the options' enum handling.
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
    /// A generic list converter to properly serialize List of enums, from text value
    /// </summary>
    public class ListEnumConverterFactory : JsonConverterFactory
    {
        private int _offset;
        /// <summary>
        /// The parameterless constructor is the same as passing an offset of zero.
        /// </summary>
        public ListEnumConverterFactory() : this(0) { }
        public ListEnumConverterFactory(int offset)
        {
            _offset = offset;
        }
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

            var baseType = typeToConvert.GetGenericTypeDefinition();
            if (baseType != typeof(List<>))
            {
                return false;
            }
            var typeArg = typeToConvert.GetGenericArguments()[0];

            if (typeArg == typeof(int) || typeArg == typeof(long) || typeArg == typeof(string))
                return false;

            return typeArg.IsEnum;
        }

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
        {
            var keyType = type?.GetGenericArguments()[0];

            // Reflection closes ListConverterInner<> over an element type known only at run time
            // and selects its public constructor that takes JsonSerializerOptions.
            var converter = (JsonConverter)Activator.CreateInstance(
                typeof(ListConverterInner<>).MakeGenericType(
                    new[] { keyType }),
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                args: new object[] { options },
                culture: null);

            return converter;
        }

        private class ListConverterInner<T> :
            JsonConverter<List<T>>
            where T : struct, Enum
        {
            /// <summary>
            /// This is set only by the options constructor, which is the one CreateConverter calls,
            /// and Write relies on it.
            /// </summary>
            private readonly JsonConverter<T> _valueConverter;
            private Type _keyType;

            public ListConverterInner() { }

            public ListConverterInner(JsonSerializerOptions options)
            {
                // For performance, use the existing converter.
                _valueConverter = (JsonConverter<T>)options.GetConverter(typeof(T));

                // Cache the enum type.
                _keyType = typeof(T);
            }

            public override List<T> Read(
                 ref Utf8JsonReader reader,
                 Type typeToConvert,
                 JsonSerializerOptions options)
            {
                // ParseValue consumes the whole array and leaves the reader on its last token, as
                // a converter's Read must; a value that is not an array makes EnumerateArray throw
                // InvalidOperationException.
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    var items = doc.RootElement.EnumerateArray().Select(e => e).ToList();

                    var list = new List<T>();

                    foreach (var item in items)
                    {
                        // String elements go through case-sensitive Enum.Parse, which throws
                        // ArgumentException for an unknown name. Numbers are cast through
                        // Enum.ToObject without a check that they are defined. For example,
                        // ["Alpha", 7] yields the member Alpha followed by the value 7, and a true
                        // element makes GetInt64 throw.
                        list.Add(item.ValueKind == JsonValueKind.String
                            ? (T)Enum.Parse(typeof(T), item.GetString())
                            : (T)Enum.ToObject(typeof(T), item.GetInt64()));
                    }

                    return list;
                }
            }

            public override void Write(
                Utf8JsonWriter writer,
                List<T> value,
                JsonSerializerOptions options)
            {
                writer.WriteStartArray();
                foreach (var item in value)
                {
                    // Each element is written by the options' own converter for T, so it comes out
                    // as a number by default or as a string when the options carry a string enum
                    // converter; Read accepts either form.
                    _valueConverter.Write(writer, item, options);
                }
                writer.WriteEndArray();
            }
        }
    }
}
