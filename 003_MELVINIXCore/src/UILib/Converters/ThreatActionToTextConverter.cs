/*
 * One-way converter from a ThreatAction to its localised label from the Strings resources. Each
 * listed action has its own string, and BlockFile and Deleted get distinct texts even though they
 * share an icon elsewhere. Any other value, including null and unlisted enum members, gives an
 * empty string. ConvertBack throws, so bindings must not write back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MELVINIX.Assets;
using MELVINIX.ThreatProtection.Enums;

namespace UILib.Converters
{
    public class ThreatActionToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not ThreatAction action)
                return string.Empty;

            return action switch
            {
                ThreatAction.BlockDownload => Strings.BlockedDownload,
                ThreatAction.Quarantine => Strings.QuarantinedFile,
                ThreatAction.BlockFile => Strings.BlockedFile,
                ThreatAction.Allow => Strings.Allowed,
                ThreatAction.Detect => Strings.Detected,
                ThreatAction.Deleted => Strings.DeletedFile,
                _ => string.Empty
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
