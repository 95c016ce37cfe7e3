/*
 * One-way converter that picks an icon style for a ThreatAction from the application resources.
 * Each action selects a resource key, and BlockFile and Deleted share the blocked icon. Input that
 * is not a ThreatAction, and any unlisted member, falls back to BlockedIcon. TryFindResource
 * returns null instead of throwing when a key is missing. ConvertBack throws, so bindings must
 * stay one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MELVINIX.ThreatProtection.Enums;

namespace UILib.Converters
{
    public class ThreatActionToIconStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string iconStyleKey = "BlockedIcon";

            if (value is ThreatAction action)
            {
                iconStyleKey = action switch
                {
                    ThreatAction.BlockDownload => "BlockedLinkIcon",
                    ThreatAction.Quarantine => "WarningFolderIcon",
                    ThreatAction.BlockFile => "BlockedIcon",
                    ThreatAction.Allow => "ShieldCheckedIcon",
                    ThreatAction.Detect => "ShieldWarningIcon",
                    ThreatAction.Deleted => "BlockedIcon",
                    _ => iconStyleKey,
                };
            }

            return Application.Current.TryFindResource(iconStyleKey);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
