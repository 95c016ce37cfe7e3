/*
 * Parses a loose version string by keeping only digits and dots, so "v1.2.3-beta" becomes Version
 * 1.2.3. Null input, or anything Version rejects such as "5", returns null.
 */
using System;
using System.Linq;

namespace Bootstrapper.Extensions
{
    public static class StringExtension
    {
        public static Version ToRawVersion(this string obj)
        {
            Version result;

            try
            {
                var rawVersion = new string(obj.Where(x => char.IsDigit(x) || x == '.').ToArray());
                result = new Version(rawVersion);
            }
            catch
            {
                result = null;
            }

            return result;
        }
    }
}
