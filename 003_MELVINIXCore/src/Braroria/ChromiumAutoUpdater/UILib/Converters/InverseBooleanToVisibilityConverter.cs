using System.Windows;

namespace UILib.Converters
{
    public class InverseBooleanToVisibilityConverter : BooleanToTypeConverter<Visibility>
    {
        public InverseBooleanToVisibilityConverter() { }
    }
}
