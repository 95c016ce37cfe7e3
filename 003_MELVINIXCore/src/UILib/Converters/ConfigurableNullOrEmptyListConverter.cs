using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace UILib.Converters
{
    /// <summary>
    /// Converts a list to <see cref="WhenNullOrEmpty"/> when it is null or holds no item, else to <see cref="WhenNotNullOrEmpty"/>.
    /// </summary>
    public class ConfigurableNullOrEmptyListConverter<TList, TOut> : IValueConverter
        where TList : ICollection
    {
        public TOut WhenNullOrEmpty { get; set; }

        public TOut WhenNotNullOrEmpty { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TList list && list.Count > 0 ? WhenNotNullOrEmpty : WhenNullOrEmpty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
