using System;
using System.Linq;

namespace MELVINIX.Telemetry
{
    /// <summary>
    /// Turns the installed antivirus / EDR product names into telemetry tag values.
    /// </summary>
    public static class AntivirusTagHelper
    {
        private const int MaxTagValueLength = 196;

        /// <summary>
        /// "none", "single" or "multiple", by the number of distinct products installed.
        /// </summary>
        public static string GetCategory(string[] installedProducts)
        {
            var count = Distinct(installedProducts).Length;
            if (count == 0)
                return @"none";

            return count == 1 ? @"single" : @"multiple";
        }

        /// <summary>
        /// The distinct product names, sorted and comma separated, cut to the tag value limit.
        /// </summary>
        public static string FormatProducts(string[] installedProducts)
        {
            var products = string.Join(@", ", Distinct(installedProducts).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            return products.Length > MaxTagValueLength ? products.Substring(0, MaxTagValueLength) : products;
        }

        private static string[] Distinct(string[] installedProducts)
        {
            return (installedProducts ?? Array.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().Replace('\n', ' ').Replace('\r', ' '))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
