/*
 * Picks an icon style for a ScanType value. It maps each listed member to a resource key and looks
 * the key up in the application's resources each time a conversion runs.
 */
using MELVINIX.Core.Modules.ThreatProtection.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UILib.Converters
{
    public class ScanTypeToIconStyleConverter : IValueConverter
    {
        /// <summary>
        /// TryFindResource yields null rather than throwing for a key with no resource, so the
        /// bound target then gets null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This default key is used for input that is not a ScanType and for members the switch
            // leaves out, and it matches the ActiveProtection key.
            string resourceKey = "ShieldIcon";

            if (value is ScanType scanType)
            {
                resourceKey = scanType switch
                {
                    ScanType.Quick => "LightningBoltIcon",
                    ScanType.Full => "SearchOutlineIcon",
                    ScanType.Folder => "FolderSearchIcon",
                    ScanType.File => "FileIcon",
                    ScanType.Manual => "HandPointerIcon",
                    ScanType.Scheduled => "CalendarIcon",
                    ScanType.ActiveProtection => "ShieldIcon",
                    _ => resourceKey
                };
            }

            // Return the corresponding resource style
            return Application.Current.TryFindResource(resourceKey);
        }

        /// <summary>
        /// Throws whenever a value is written back, so only one-way bindings can use this
        /// converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
