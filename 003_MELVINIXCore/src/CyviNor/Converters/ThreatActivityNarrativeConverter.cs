/*
 * Builds a one-sentence activity summary from up to seven positional bound values: a name, an
 * allowed count, a scanned count, the scan flag, the scan-and-block flag, and optional
 * partial-protection and incognito flags. The flags choose a protection phrase and a localized
 * template. The counts decide the singular or plural wording and the action label, and SafeFormat
 * fills the template.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Assets;

namespace CyviNor.Converters
{
    public class ThreatActivityNarrativeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // At least five values are needed, and any unset value means a binding is not ready,
            // so an empty string is shown.
            if (values == null 
                || values.Length < 5
                || Array.Exists(values, v => v == DependencyProperty.UnsetValue))
            {
                return string.Empty;
            }

            string firstName = values[0]?.ToString();
 
            object AllowedCount = values[1];
            object ScannedCount = values[2];
            // A missing or non-bool flag counts as false. Note that index 4 is scan-and-block and
            // index 3 is scan.
            bool IsScanAndBlockPreferenceEnabled = values[4] is bool b1 && b1;
            bool IsScanPreferenceEnabled = values[3] is bool b2 && b2;

            // The sixth and seventh values are optional and are read only when the array is long
            // enough.
            bool IsPartialProtection = values.Length > 5 && values[5] is bool b3 && b3;

            bool isThreatActivityIncognitoMode = values.Length > 6 && values[6] is bool b4 && b4;

            // Partial protection takes precedence over the scan-and-block flag.
            string protectionTextToUse = (IsPartialProtection ? Strings.PartialProtection : IsScanAndBlockPreferenceEnabled ? Strings.ProtectionEnabled : Strings.ProtectionNotEnabled);

            // Incognito mode replaces the count-based sentence completely.
            if (isThreatActivityIncognitoMode)
            {
                return SafeFormat(culture, Strings.ActivityNarrationIncognito, firstName, protectionTextToUse, Strings.ThreatActivityInIncognitoMode);
            }

            // Scanning chooses one template. Without scanning, an allowed count of exactly 1 uses
            // the singular template, and any other count uses the plural one.
            var activityNarration = IsScanPreferenceEnabled ? Strings.ActivityNarrationWithScan : 
                IsSingle(AllowedCount) ? Strings.ActivityNarrationWithNoScanSingular : 
                Strings.ActivityNarrationWithNoScan;

            if (string.IsNullOrEmpty(activityNarration))
            {
                return string.Empty;
            }

            if (IsScanPreferenceEnabled)
            {
                // “Detected 1 item, which was scanned and allowed.”
                return SafeFormat(culture, activityNarration, firstName, protectionTextToUse, AllowedCount, ScannedCount);
            }
            else
            {
                // The singular template gets three arguments. The plural one gets a fourth, the
                // action label: a count of 3 gives Blocked, and a count of 0 gives Detected.
                return IsSingle(AllowedCount) ? SafeFormat(culture, activityNarration, firstName, protectionTextToUse, AllowedCount) : SafeFormat(culture, activityNarration, firstName, protectionTextToUse, AllowedCount, ActionLabel(AllowedCount));
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException("ThreatNarrativeConverter does not support two-way binding.");

        // Helpers

        /// <summary>
        /// Simple predicate: exactly one detected item? Accepts int/short/long/byte or numeric strings.
        /// Culture-independent. On non-numeric input, returns false (defaults to plural).
        /// </summary>
        private static bool IsSingle(object count)
        {
            try
            {
                // Integral values and invariant numeric strings convert. A non-null,
                // non-convertible value falls to false through the caught exceptions.
                return count != null && System.Convert.ToInt64(count, CultureInfo.InvariantCulture) == 1;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// What to show in the “(…)” action list: "Detected" when 0, "Blocked" when ≥ 1.
        /// Defaults to "Detected" if count can’t be parsed.
        /// </summary>
        private static string ActionLabel(object count)
        {
            try
            {
                return count != null && System.Convert.ToInt64(count, CultureInfo.InvariantCulture) >= 1 ? Strings.Blocked : Strings.Detected;
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return Strings.Detected; // safe fallback
            }
        }

        /// <summary>
        /// A malformed template, or a placeholder beyond the supplied arguments, yields an empty
        /// string instead of an exception reaching the binding.
        /// </summary>
        private static string SafeFormat(CultureInfo culture, string format, params object[] args) 
        {
            try
            {
                return string.Format(culture, format, args);
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }
}
