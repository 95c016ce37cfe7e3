using System.Text.RegularExpressions;

namespace MELVINIX.Installer.Core.Helper
{
    internal static class StringHelper
    {
        /// <summary>
        /// Extract the number after the last "#" in the macro.
        /// </summary>
        /// <param name="driverName">Name with # number.</param>
        /// <returns>Number after hash, or string.Empty if no match.</returns>
        public static string ExtractNumberAfterLastHash(string driverName)
        {
            // The lookahead picks the last '#' followed by digits, and the match keeps the '#':
            // "x#12#34" gives "#34", and "a#7#b" gives "#7".
            Match match = Regex.Match(driverName, @"#\d+(?!.*#\d+)");

            if(match.Success)
            {
                return match.Value;
            }

            return string.Empty;
        }
    }
}
