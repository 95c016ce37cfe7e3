using System;

namespace CyviNor.Utilities
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether the text holds the value under the given comparison; false when either is null.
        /// </summary>
        public static bool CaseInsensitiveContains(this string text, string value, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (text == null || value == null)
            {
                return false;
            }

            return text.Contains(value, comparison);
        }
    }
}
