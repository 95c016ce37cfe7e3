using System.Globalization;
using System.Windows.Data;
using UILib.Utils;

namespace UILib.Converters
{
    public class EnumToLocalizedStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return EnumLocalizedText.ForValue(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// The rule of <see cref="EnumToLocalizedStringConverter"/> (no WPF type): an enum value as the localized string named after it
    /// (its name when there is none), a pair as its value, anything else as its text.
    /// </summary>
    public static class EnumLocalizedText
    {
        public static string ForValue(object value)
        {
            if (value is Enum)
            {
                return ResourceHelper.GetLocalizedResource<string>(value.ToString()) ?? value.ToString();
            }

            if (value is KeyValuePair<string, string> kvp)
            {
                return kvp.Value.ToString();
            }

            return value?.ToString();
        }
    }
}
