/*
 * One-way converter that maps a ThreatCategory to an icon style found in the application
 * resources. Seven categories have their own resource key. Input that is not a ThreatCategory, and
 * any other member, uses WarningOutlineIcon. TryFindResource returns null instead of throwing when
 * a key is absent, so the target then gets no style. ConvertBack throws, so bindings must stay
 * one-way.
 */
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
                    ThreatCategory.Adware => "BugIcon",
                    ThreatCategory.Spyware => "SpyIcon",
                    ThreatCategory.Rootkit => "CloseHexagonOutLineIcon",
                    ThreatCategory.Virus => "CallWarningIcon",
                    ThreatCategory.App => "AppIcon",
                    ThreatCategory.ArchBomb => "BombIcon",
                    ThreatCategory.NetworkAttack => "NetworkIcon",
                    _ => iconStyleKey
                };
            }

            return Application.Current.TryFindResource(iconStyleKey);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
