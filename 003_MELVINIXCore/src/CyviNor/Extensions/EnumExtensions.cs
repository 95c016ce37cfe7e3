/*
 * Uses reflection to report whether the enum member whose name matches a value's ToString is
 * marked with ObsoleteAttribute.
 */
using System;

namespace CyviNor.Extensions;

public static class EnumExtensions
{
    public static bool IsObsolete(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        var attributes = (ObsoleteAttribute[])field.GetCustomAttributes(typeof(ObsoleteAttribute), false);
        return attributes is { Length: > 0 };
    }
}
