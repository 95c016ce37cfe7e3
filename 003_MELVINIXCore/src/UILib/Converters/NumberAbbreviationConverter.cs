/*
 * Formats a bound number as short text with a thousands suffix. The converter turns null and unset
 * input into empty text and leaves the arithmetic to NumberAbbreviation, which has no WPF
 * dependency.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    [ValueConversion(typeof(object), typeof(string))]
    public class NumberAbbreviationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return string.Empty;
            }

            return NumberAbbreviation.Abbreviate(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back from an abbreviated string to a number.");
        }
    }

    /// <summary>
    /// The number abbreviation rule of <see cref="NumberAbbreviationConverter"/> (no WPF type): 1500 to "1.5K", 2500000 to "2.5M".
    /// </summary>
    public static class NumberAbbreviation
    {
        private static readonly string[] Suffixes = { "", "K", "M", "B", "T" };

        public static object Abbreviate(object value)
        {
            var localCulture = CultureInfo.CurrentCulture;

            double number;

            try { number = System.Convert.ToDouble(value, localCulture); }
            catch (Exception) { return value; }

            // Zero is handled before the logarithm because Log10(0) is negative infinity.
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
            // Values of 1000 trillion and above stay at T, e.g. 2e15 gives index 5, clamped to 4,
            // which prints 2,000.0T in en-US.
            suffixIndex = Math.Min(suffixIndex, Suffixes.Length - 1);

            // The N formats use the current culture's separators, so 1500 shows as 1.5K in en-US
            // but 1,5K in de-DE.
            string format = suffixIndex == 0 ? "N0" : "N1";
            // Worked numbers: 2500000 has Log10 6.4, index 2 and scaled 2.5, giving 2.5M. 999 gets
            // index 0 and shows as 999. 0.4 has a negative log, is clamped to index 0, and shows
            // as 0.
            double scaledNumber = absNumber / Math.Pow(1000, suffixIndex);

            string result = scaledNumber.ToString(format, localCulture) + Suffixes[suffixIndex];

            return isNegative ? "-" + result : result;
        }
    }
}
