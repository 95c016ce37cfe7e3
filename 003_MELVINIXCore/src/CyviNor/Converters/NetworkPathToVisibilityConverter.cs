/*
 * Collapses an element when ExclusionHelper judges the bound string to be a network path, and
 * shows it otherwise. A value that is not a string is passed in as null.
 */
using CyviNor.Helpers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CyviNor.Converters
{
    public class NetworkPathToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            ExclusionHelper.IsNetworkPath(value as string) ?
                Visibility.Collapsed :
                Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            DependencyProperty.UnsetValue;
    }
}
