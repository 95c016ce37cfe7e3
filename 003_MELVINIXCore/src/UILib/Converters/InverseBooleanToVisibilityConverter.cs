/*
 * Configures BooleanToTypeConverter for Visibility, passing Collapsed as the first result and
 * Visible as the second.
 */
using System.Windows;

namespace UILib.Converters
{
    public class InverseBooleanToVisibilityConverter : BooleanToTypeConverter<Visibility>
    {
        public InverseBooleanToVisibilityConverter() : base(Visibility.Collapsed, Visibility.Visible) { }
    }
}
