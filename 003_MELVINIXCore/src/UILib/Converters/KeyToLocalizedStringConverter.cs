using System;
using System.Globalization;
using System.Windows.Data;
using CyviNor.Helpers;

namespace UILib.Converters
{
    /// <summary>
    /// The localized text of a MELVINIX.Assets string key (the key itself when there is none), for view models that hand over keys.
    /// </summary>
    public class KeyToLocalizedStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return LocalizationHelper.Get(value as string) ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
