/*
 * Binds a bool, such as a radio button's IsChecked, to a single enum value that is passed as the
 * converter parameter.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace CyviNor.Converters
{
    [ValueConversion(typeof(Enum), typeof(bool))]
    [MarkupExtensionReturnType(typeof(EnumToBoolSelectionConverter))]
    public class EnumToBoolSelectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Equals compares the boxed values, so the parameter must be the enum value itself. A
            // string naming it never matches.
            return object.Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool enabled)
            {
                // Checking returns the parameter. Unchecking returns default(targetType), which is
                // the zero member for an enum, or null for a reference type.
                if (enabled)
                    return parameter;
                else if (targetType.IsValueType)
                    return Activator.CreateInstance(targetType);
                else
                    return null;
            }

            // A value that is not a bool leaves the source untouched.
            return Binding.DoNothing;
        }
    }
}
