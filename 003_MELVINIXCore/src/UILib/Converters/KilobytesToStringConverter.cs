using ByteSizeLib;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    public class KilobytesToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return KilobytesText.FromKilobytes(value) ?? DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return KilobytesText.ToKilobytes(value as string);
        }
    }

    /// <summary>
    /// The rule of <see cref="KilobytesToStringConverter"/> (no WPF type): a size in kilobytes (1000 bytes) as text in the fitting unit, and back.
    /// </summary>
    public static class KilobytesText
    {
        /// <summary>
        /// The size as text, e.g. 1536 to "1.54 MB"; null when the value is no double or decimal.
        /// </summary>
        public static string FromKilobytes(object value)
        {
            if (value == null)
            {
                return "0 KB";
            }

            if (value is decimal decimalValue)
            {
                value = (double)decimalValue;
            }

            if (value is double bytesValue)
            {
                var size = ByteSize.FromBytes(bytesValue * 1000); // convert KB to bytes

                if (size.KiloBytes < 1.0)
                {
                    return size.ToString("0.## KB");
                }
                return size.ToString("0.##");
            }

            return null;
        }

        /// <summary>
        /// The size in kilobytes of a text such as "1.5 MB"; null when it is no size.
        /// </summary>
        public static double? ToKilobytes(string value)
        {
            if (ByteSize.TryParse(value, out var size))
            {
                return size.KiloBytes;
            }
            return null;
        }
    }
}
