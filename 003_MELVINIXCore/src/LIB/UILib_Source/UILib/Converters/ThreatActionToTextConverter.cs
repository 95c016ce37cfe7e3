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
                ThreatAction.TRAFFIC_BLOCKED => Strings.BlockedDownload,
                ThreatAction.FILE_QUARANTINED => Strings.QuarantinedFile,
                ThreatAction.FILE_BLOCKED => Strings.BlockedFile,
                ThreatAction.FILE_ALLOWED => Strings.Allowed,
                ThreatAction.FILE_DETECTED => Strings.Detected,
                ThreatAction.FILE_DELETED => Strings.DeletedFile,
                _ => string.Empty
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
