/*
 * Picks an icon style for a DeviceScanTagType value. It maps each listed enum member to a resource
 * key, then looks that key up in the application's resources when the conversion runs.
 */
using MELVINIX.Core.Modules.ThreatProtection.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    public class DeviceScanTagTypeToIconStyleConverter : IValueConverter
    {
        /// <summary>
        /// TryFindResource returns null instead of throwing when no resource has the key, so a
        /// missing icon style reaches the target as null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This fallback key applies to input that is not a DeviceScanTagType and to enum
            // members the switch does not list.
            string resourceKey = "WarningOutlineIcon";

            if (value is DeviceScanTagType scanType)
            {
                resourceKey = scanType switch
                {
                    DeviceScanTagType.Quick => "LightningBoltIcon",
                    DeviceScanTagType.Full => "DesktopIcon",
                    DeviceScanTagType.Folder => "WarningFolderIcon",
                    DeviceScanTagType.File => "FileIcon",
                    DeviceScanTagType.Manual => "HandPointerIcon",
                    DeviceScanTagType.Scheduled => "CalendarIcon",
                    DeviceScanTagType.ActiveProtection => "ShieldIcon",
                    _ => resourceKey
                };
            }

            // Return the corresponding resource style
            return Application.Current.TryFindResource(resourceKey);
        }

        /// <summary>
        /// Throws on any write back, so the converter suits only one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
