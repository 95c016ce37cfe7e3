/*
 * Finds an enum member by its DescriptionAttribute text through reflection, ignoring case. A
 * non-enum type throws ArgumentException, no match returns default, and two members with a
 * matching description make SingleOrDefault throw.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Bootstrapper;

public static class EnumUtility
{
    public static T? GetEnumValueFromDescription<T>(string description)
    {
        Type type = typeof(T);

        if (!type.IsEnum)
        {
            throw new ArgumentException("The specified type is not an Enum.");
        }

        FieldInfo[] fields = type.GetFields();

        var field = fields
                            .SelectMany(f => f.GetCustomAttributes(typeof(DescriptionAttribute), false), (f, a) => new { Field = f, Att = a })
                            .SingleOrDefault(a => ((DescriptionAttribute)a.Att).Description.Equals(description, StringComparison.OrdinalIgnoreCase));

        return field != null ? (T?)field.Field.GetRawConstantValue() : default;
    }
}
