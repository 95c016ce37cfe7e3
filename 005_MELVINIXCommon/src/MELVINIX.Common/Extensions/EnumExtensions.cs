/*
 * Maps enum values to display text and back: a value's DescriptionAttribute text, or its plain
 * name when there is none, with lookups by description or by case-insensitive name.
 */
using System.ComponentModel;

namespace MELVINIX.Common.Extensions;

public static class EnumExtensions
{
    public static string GetDescription<T>(this T enumerationValue)
        where T : struct
    {
        Type type = enumerationValue.GetType();
        if (!type.IsEnum)
        {
            throw new ArgumentException("enumerationValue must be of Enum type", nameof(enumerationValue));
        }

        // A combined flags value or an undefined number has no single member name, so GetMember
        // finds nothing and the ToString text is returned as is.
        var memberInfo = type.GetMember(enumerationValue.ToString());
        if (memberInfo.Length > 0)
        {
            var attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attrs.Length > 0)
            {
                return ((DescriptionAttribute)attrs[0]).Description;
            }
        }
        return enumerationValue.ToString();
    }

    public static TEnum GetEnumByDescription<TEnum>(string description, TEnum defaultValue) 
        where TEnum: struct, Enum
    {
        // Linear scan comparing each member's description case-insensitively; when descriptions
        // repeat, the first in GetValues order (sorted by underlying value) wins.
        foreach (TEnum val in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            if (GetDescription(val).Equals(description, StringComparison.OrdinalIgnoreCase))
            {
                return val;
            }
        }
        return defaultValue;
    }
    
    public static TEnum ParseOrDefault<TEnum>(this string value) where TEnum: struct, Enum
    {
        // Null, empty or unparsable text returns default(TEnum), which is the zero value even if
        // no member has it.
        if (!string.IsNullOrEmpty(value) && Enum.TryParse<TEnum>(value, true, out var result))
        {
            return result;
        }
        return default;
    }
}
