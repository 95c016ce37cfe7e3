using System.Reflection;

namespace UILib.Utils
{
    /// <summary>
    /// Reads a property or field of an object by name, public or not (e.g. internals of a WPF control).
    /// </summary>
    public static class ReflectionExtensions
    {
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The value of the named property of the object or of its base types; null if it has none.
        /// </summary>
        public static object GetPropertyValue(this object source, string propertyName)
        {
            for (Type type = source?.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(propertyName, MemberFlags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property.GetValue(source);
                }
            }

            return null;
        }

        /// <summary>
        /// The value of the named field of the object or of its base types; null if it has none.
        /// </summary>
        public static object GetFieldValue(this object source, string fieldName)
        {
            for (Type type = source?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, MemberFlags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field.GetValue(source);
                }
            }

            return null;
        }
    }
}
