/*
 * Multi-binding converter that checks membership. A string set in the first slot is searched for
 * the second value's text. Otherwise, the first enumerable bound must contain every other bound
 * value.
 */
using System.Globalization;
using System.Windows.Data;

namespace UILib.Converters
{
    public class ListContainsBoolConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return false;
            }

            var aggregateList = values[0] as ISet<string>;

            if (aggregateList != null)
            {
                var item = values[1].ToString();

                return aggregateList.Contains(item);
            }

            var collection = values.FirstOrDefault(x => x is System.Collections.IEnumerable) as System.Collections.IEnumerable;

            if (collection == null)
            {
                return false;
            }

            var enumerable = collection.OfType<object>();

            // The collection itself is skipped by reference, and every other value must match by
            // Equals. For example, a list holding a and b, bound with a and b, gives true.
            return values.All(x => ReferenceEquals(x, collection) || enumerable.Contains(x));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
