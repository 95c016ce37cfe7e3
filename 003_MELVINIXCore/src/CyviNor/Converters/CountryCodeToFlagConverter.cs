/*
 * Turns a country code and a flag provider into an image that starts as the unknown-country flag
 * and is handed the provider's flag lookup.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using CyviNor.Common.Interface;
using Serilog;
using UILib.Utils;
using VpnSDK.Interfaces;

namespace CyviNor.Converters;

[ValueConversion(typeof(string), typeof(ImageSource))]
[MarkupExtensionReturnType(typeof(CountryCodeToFlagConverter))]
public class CountryCodeToFlagConverter : IMultiValueConverter
{
    /// <summary>
    /// This is read from Application.Current.Resources when the converter is constructed, so the
    /// resource dictionary must be available by then.
    /// </summary>
    readonly ImageSource _defaultImageSource = Application.Current.Resources["CountryFlag_UNKNOWN"] as ImageSource;

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // This needs exactly two values, in order: a string code, then an IFlagProvider.
        if (values.Length == 2 && values[0] is string countryCode && values[1] is IFlagProvider provider)
        {
            Task<ImageSource> task = provider.GetFlagAsync(countryCode);
            return new AsyncImageSource(task, _defaultImageSource);
        }

        // Any other input still gets an AsyncImageSource, built from a completed task that holds
        // the default flag.
        return new AsyncImageSource(Task.FromResult(_defaultImageSource), _defaultImageSource);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        return new[] { DependencyProperty.UnsetValue };
    }
}
