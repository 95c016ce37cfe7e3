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
                var display = TimeSpanDisplay.ToDisplay(time);
                if (display == null)
                {
                    if (!string.IsNullOrEmpty(InvalidTimeValue))
                    {
                        return InvalidTimeValue;
                    }

                    return DependencyProperty.UnsetValue;
                }

                return display;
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

    /// <summary>
    /// The rule of <see cref="TimeSpanToDisplayConverter"/> (no WPF type): a duration as hours:minutes:seconds, hours past 24 included.
    /// </summary>
    public static class TimeSpanDisplay
    {
        /// <summary>
        /// The duration as "hh:mm:ss"; null when it is no valid duration (negative or <see cref="TimeSpan.MinValue"/>).
        /// </summary>
        public static string ToDisplay(TimeSpan time)
        {
            if (time == TimeSpan.MinValue || time.TotalMilliseconds < 0)
            {
                return null;
            }

            return $"{(int)time.TotalHours:00}:{time:mm\\:ss}";
        }
    }
}
