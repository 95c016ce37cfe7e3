using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A button showing an image.
    /// </summary>
    public class ImageButton : Button
    {
    }
}
