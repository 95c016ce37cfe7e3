using System.Globalization;
using System.Windows.Data;
using UILib.Utils;

namespace UILib.Converters
{
    public class EnumToLocalizedStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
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

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
