using System;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters
{
    public class TimeSpanToDisplayConverter : IValueConverter
    {
        public string InvalidTimeValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var time = (TimeSpan)value;
                if (time == TimeSpan.MinValue || time.TotalMilliseconds < 0)
                {
                    if (!string.IsNullOrEmpty(InvalidTimeValue))
                    {
                        return InvalidTimeValue;
                    }

                    return DependencyProperty.UnsetValue;
                }

                return $"{(int)time.TotalHours:00}:{time:mm\\:ss}";
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
