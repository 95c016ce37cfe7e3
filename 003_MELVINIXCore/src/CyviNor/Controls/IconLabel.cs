using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A label that shows a message with its icon.
    /// </summary>
    public class IconLabel : Label
    {
    }
}
