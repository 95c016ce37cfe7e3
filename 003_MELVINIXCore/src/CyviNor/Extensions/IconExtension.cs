/*
 * Loads a WPF image source as a System.Drawing icon by treating its string form as a URI to an
 * application resource.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using WinFormsControl = System.Windows.Forms.Control;

namespace CyviNor.Extensions;

public static class IconExtension
{
    public static System.Drawing.Icon ToIcon(this ImageSource imageSource)
    {
        if (imageSource == null)
        {
            return null;
        }

        // This relies on the image source's ToString returning a URI that GetResourceStream can
        // resolve, such as a pack URI.
        var uri = new Uri(string.Format("{0}", imageSource));
        var resource = System.Windows.Application.GetResourceStream(uri);

        if (resource == null)
        {
            var message = $"The supplied image source {imageSource} could not be resolved.";
            throw new ArgumentException(message);
        }

        // The resource stream must contain icon data for the Icon constructor to accept it.
        var icon = new System.Drawing.Icon(resource.Stream);

        return icon;
    }
}
