/*
 * Picks an icon style for a DeviceScanType value. It maps each listed member to a resource key and
 * resolves that key from the application's resources on every conversion.
 */
using MELVINIX.Core.Modules.ThreatProtection.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    public class DeviceScanTypeToIconStyleConverter : IValueConverter
    {
        /// <summary>
        /// When no resource has the key, TryFindResource gives null rather than an exception, and
        /// the target then receives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This fallback key covers input that is not a DeviceScanType and any member absent
            // from the switch below.
            string resourceKey = "WarningOutlineIcon";

            if (value is DeviceScanType scanType)
            {
                resourceKey = scanType switch
                {
                    DeviceScanType.DeviceScan => "DesktopIcon",
                    DeviceScanType.ActiveProtectionScan => "ShieldCheckedIcon",
                    DeviceScanType.AdvancedActiveProtection => "ShieldPlusIcon",
                    DeviceScanType.AntiExploit => "ShieldChipIcon",
                    DeviceScanType.AntiRansomware => "RansomwareIcon",
                    _ => resourceKey
                };
            }

            // Return the corresponding resource style
            return Application.Current.TryFindResource(resourceKey);
        }

        /// <summary>
        /// Any attempt to convert back throws, so bindings using this converter must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
