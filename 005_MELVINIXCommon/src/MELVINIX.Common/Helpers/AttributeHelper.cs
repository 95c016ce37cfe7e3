/*
 * Extension that reads an int property, by name, from an attribute declared on a delegate's target
 * method.
 */
using System.Reflection;

namespace MELVINIX.Common.Helpers
{
    public static class AttributeHelper
    {
        /// <summary>
        /// Inherited attributes are not searched, and only the first match is used; a missing
        /// attribute, a missing property or a non-int property type all yield defaultValue.
        /// </summary>
        public static int GetAttributeIntValue<TAttribute>(this Delegate handler, string propertyName, int defaultValue = 0) 
            where TAttribute : Attribute
        {
            ArgumentNullException.ThrowIfNull(handler, nameof(handler));
            ArgumentException.ThrowIfNullOrWhiteSpace(propertyName, nameof(propertyName));

            TAttribute attribute = handler.Method.GetCustomAttributes(typeof(TAttribute), false).FirstOrDefault() as TAttribute;
            if (attribute is null)
            {
                return defaultValue;
            }

            PropertyInfo property = typeof(TAttribute).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property is null)
            {
                return defaultValue;
            }
            if (property.PropertyType == typeof(int))
            {
                return (int)(property.GetValue(attribute) ?? defaultValue);
            }

            return defaultValue;
        }
    }
}
