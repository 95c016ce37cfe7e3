/*
 * Maps a window state to one of three Visibility values that are set as properties on each
 * instance, so XAML decides what shows in the maximized, normal and minimized states.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters
{
    public class WindowStateToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// If a state's property is left unset, it returns Visible, the zero value of Visibility.
        /// </summary>
        public Visibility WindowStateMaximized { get; set; }

        public Visibility WindowStateNormal { get; set; }

        public Visibility WindowStateMinimized { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value is WindowState)
            {
                WindowState windowState = (WindowState)value;
                if (windowState == WindowState.Maximized)
                {
                    return WindowStateMaximized;
                }
                else if(windowState == WindowState.Normal)
                {
                    return WindowStateNormal;
                }
                else if(windowState == WindowState.Minimized)
                {
                    return WindowStateMinimized;
                }
            }

            // Any value that is not a WindowState, including null, yields null rather than a
            // Visibility.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
