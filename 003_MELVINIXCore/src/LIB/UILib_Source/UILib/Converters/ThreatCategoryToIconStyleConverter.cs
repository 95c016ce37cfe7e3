using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MELVINIX.ThreatProtection.Enums;

namespace UILib.Converters
{
    public class ThreatCategoryToIconStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string iconStyleKey = "WarningOutlineIcon";

            if (value is ThreatCategory category)
            {
                iconStyleKey = category switch
                {
                    ThreatCategory.ADWARE => "BugIcon",
                    ThreatCategory.SPYWARE => "SpyIcon",
                    ThreatCategory.ROOTKIT => "CloseHexagonOutLineIcon",
                    ThreatCategory.THREAT => "WarningHexOutlineIcon",
                    ThreatCategory.TROJAN => "GhostIcon",
                    ThreatCategory.VIRUS => "CallWarningIcon",
                    ThreatCategory.PUP => "AppIcon",
                    ThreatCategory.PAYLOAD => "BombIcon",
                    ThreatCategory.MALWARE_BEHAVIOR => "NetworkIcon",
                    _ => iconStyleKey
                };
            }

            return Application.Current.TryFindResource(iconStyleKey);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
