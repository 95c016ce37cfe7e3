using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    [ValueConversion(typeof(object), typeof(string))]
    public class NumberAbbreviationConverter : IValueConverter
    {
        private static readonly string[] Suffixes = { "", "K", "M", "B", "T" };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var localCulture = CultureInfo.CurrentCulture;

            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return string.Empty;
            }

            double number;

            try { number = System.Convert.ToDouble(value, localCulture); }
            catch (Exception) { return value; }

            if (number == 0)
            {
                return number.ToString("N0", localCulture);
            }

            bool isNegative = number < 0;
            double absNumber = Math.Abs(number);

            if (double.IsNaN(number))
            {
                return "NaN";
            }

            if (double.IsInfinity(number))
            {
                return double.PositiveInfinity.ToString(localCulture);
            }

            // Ensures valid suffix index
            int suffixIndex = Math.Max(0, (int)Math.Floor(Math.Log10(absNumber) / 3));
            suffixIndex = Math.Min(suffixIndex, Suffixes.Length - 1);

            string format = suffixIndex == 0 ? "N0" : "N1";
            double scaledNumber = absNumber / Math.Pow(1000, suffixIndex);

            string result = scaledNumber.ToString(format, localCulture) + Suffixes[suffixIndex];

            return isNegative ? "-" + result : result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back from an abbreviated string to a number.");
        }
    }
}
