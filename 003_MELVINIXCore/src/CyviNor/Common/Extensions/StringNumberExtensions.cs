using System.Globalization;

namespace CyviNor.Common.Extensions
{
    public static class StringNumberExtensions
    {
        /// <summary>
        /// The text as a whole number (invariant culture); <paramref name="defaultValue"/> when it is empty or no number.
        /// </summary>
        public static long ToLong(this string value, long defaultValue)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result) ? result : defaultValue;
        }
    }
}
