/*
 * Shows an element only while the bound connection status is one of the states listed in XAML, and
 * collapses it otherwise.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using VpnSDK.Enums;

namespace CyviNor.Converters
{
    [ValueConversion(typeof(ConnectionStatus), typeof(Visibility))]
    [MarkupExtensionReturnType(typeof(ConnectionStatusToVisibilityConverter))]

    public class ConnectionStatusToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// If this is null or empty, the element is collapsed for every status.
        /// </summary>
        public ConnectionStatus[] VisibleStates { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ConnectionStatus status && VisibleStates?.Length > 0)
            {
                // For example, with VisibleStates set to Connected and Connecting, a status of
                // Connecting returns Visible.
                return VisibleStates.Any(s => s == status) ? Visibility.Visible : Visibility.Collapsed;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
