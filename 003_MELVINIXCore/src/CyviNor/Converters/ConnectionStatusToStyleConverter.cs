/*
 * Chooses one of three styles set in XAML from a VPN connection status, so one binding can restyle
 * an element as the connection moves between states.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using VpnSDK.Enums;

namespace CyviNor.Converters
{
    [ValueConversion(typeof(ConnectionStatus), typeof(Style))]
    [MarkupExtensionReturnType(typeof(ConnectionStatusToStyleConverter))]
    public class ConnectionStatusToStyleConverter : IValueConverter
    {
        /// <summary>
        /// Each style is set in XAML; a style left unset makes its state return null.
        /// </summary>
        public Style ConnectedStyle { get; set; }
        public Style DisconnectedStyle { get; set; }
        public Style IntermediateStyle { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ConnectionStatus status)
            {
                switch (status)
                {

                    case ConnectionStatus.Connected:
                        return ConnectedStyle;

                    case ConnectionStatus.Disconnected:
                        return DisconnectedStyle;

                    // Every status other than Connected or Disconnected lands here, including enum
                    // members added later.
                    default:
                        return IntermediateStyle;
                }
            }

            // Input that is not a status returns UnsetValue, so the binding falls back instead of
            // applying null.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
