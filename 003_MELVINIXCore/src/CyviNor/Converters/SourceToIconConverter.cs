using CyviNor.Enums;
using CyviNor.Model;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyviNor.Converters
{
    /// <summary>
    /// Shows the icon of a Win32 application's executable by extracting it from the file on disk
    /// and converting it to a WPF image.
    /// </summary>
    public class SourceToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ImageSource image = null;

            // Any exception from extraction is swallowed, so a bad path still ends with the
            // fallback image.
            try
            {
                var model = value as ApplicationDetails;
                // Any other app type, or a value that is not ApplicationDetails, gets no extracted
                // icon.
                image = model?.Type == AppType.Win32 ? GetIcon(model.Location) : null;
            }
            catch
            {
            }

            // The fallback is the UnknownAppSource entry in the application resources.
            return image ?? Application.Current.Resources["UnknownAppSource"];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static ImageSource GetIcon(string filePath)
        {
            ImageSource imageSource = null;

            // A missing file returns null before extraction is attempted, which also leads to the
            // fallback.
            if (!System.IO.File.Exists(filePath))
            {
                return imageSource;
            }

            Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);

            try
            {
                if (icon?.Handle != null && icon.Handle != nint.Zero)
                {
                    imageSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }

                return imageSource;
            }
            finally
            {
                // Disposal sits in finally after the handle is converted, so the icon is released
                // even if conversion throws. Moving it earlier would hand a released handle to the
                // conversion.
                icon?.Dispose();
            }
        }
    }
}
