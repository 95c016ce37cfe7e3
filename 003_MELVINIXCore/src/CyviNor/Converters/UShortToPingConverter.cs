/*
 * Formats a ping value as milliseconds text and shows placeholder text when no usable value is
 * bound.
 */
using MELVINIX.Assets;
using System;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters
{
    public class UShortToPingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string noPingText = Strings.NoPing;
            // Any non-null converter parameter switches the placeholder from NoPing to
            // ValueNotReceived.
            if (parameter != null)
            {
                noPingText = Strings.ValueNotReceived;
            }

            // A boxed ushort passes this test and null does not, so null gets the placeholder. For
            // example, 42 becomes "42" followed by a space and the unit text.
            if (value is ushort?)
            {
                ushort? ping = value as ushort?;

                // ushort.MaxValue is treated as "no ping" and is never shown as a number.
                if (ping == ushort.MaxValue)
                {
                    return noPingText;
                }

                return $"{ping} {Strings.UnitMs}";
            }

            return noPingText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
