/*
 * Converts a bound Color into a new SolidColorBrush for display, passes a Brush value on as a
 * SolidColorBrush, and works one way only.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace UILib.Converters
{
    public class ColorToSolidBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color colorValue)
            {
                return new SolidColorBrush(colorValue);
            }

            if (value is Brush brush)
            {
                // The cast throws InvalidCastException for any Brush that is not a
                // SolidColorBrush, such as a gradient brush.
                return (SolidColorBrush)brush;
            }

            throw new InvalidOperationException("Value must be a Color or Brush.");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
