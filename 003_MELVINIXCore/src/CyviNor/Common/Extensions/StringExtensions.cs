using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;

namespace CyviNor.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text with its first letter in upper case (in the current culture), e.g. a month or language name.
        /// </summary>
        public static string CapitalizeFirstLetter(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return char.ToUpper(value[0], CultureInfo.CurrentCulture) + value.Substring(1);
        }

        /// <summary>
        /// The enum member whose [EnumMember] value or name matches the text (ignoring case); the default value when none does.
        /// </summary>
        public static TEnum GetEnumValue<TEnum>(this string value, TEnum defaultValue)
            where TEnum : struct, Enum
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            foreach (FieldInfo field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                string memberValue = field.GetCustomAttribute<EnumMemberAttribute>()?.Value;
                if (string.Equals(memberValue, value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(field.Name, value, StringComparison.OrdinalIgnoreCase))
                {
                    return (TEnum)field.GetValue(null);
                }
            }

            return defaultValue;
        }
    }
}
