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

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (ByteSize.TryParse(value as string, out var size))
            {
                return size.KiloBytes;
            }
            return null;
        }
    }
}
