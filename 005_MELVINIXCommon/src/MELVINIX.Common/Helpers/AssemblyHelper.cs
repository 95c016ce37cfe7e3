/*
 * Reflection lookups on the running assembly: its version with a 0.0 fallback, the entry or
 * executing assembly, and an enum value read by property name from an assembly-level attribute.
 */
using MELVINIX.Common.Enums;
using System.Reflection;

namespace MELVINIX.Common.Helpers;

public class AssemblyHelper
{
    public static Version GetAssemblyVersion()
    {
        try
        {
            Assembly current = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            Version version = current.GetName().Version;

            return version ?? new Version();
        }
        catch (Exception)
        {
            return new Version();
        }
    }

    /// <summary>
    /// Returns defaultValue when the attribute is missing, the named public instance property is
    /// missing or not an enum, or its value is of a different enum type than TEnum.
    /// </summary>
    public static TEnum GetEnumFromAssemblyAttribute<TAttribute, TEnum>(Assembly assembly, string propertyName, TEnum defaultValue = default)
        where TAttribute : Attribute
        where TEnum : Enum
    {
        ArgumentNullException.ThrowIfNull(assembly, nameof(assembly));
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName, nameof(propertyName));

        TAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(TAttribute)) as TAttribute;
        if (attribute is null)
        {
            return defaultValue;
        }

        PropertyInfo property = typeof(TAttribute).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (property is null || !property.PropertyType.IsEnum)
        {
            return defaultValue;
        }

        object value = property.GetValue(attribute);
        return (value is TEnum enumValue) ? enumValue : defaultValue;
    }

    public static System.Reflection.Assembly GetMainOrCurrentAssembly()
    {
        System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetEntryAssembly() ?? 
                                                       System.Reflection.Assembly.GetExecutingAssembly();

        return executingAssembly;
    }
}
