using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A check box showing an image.
    /// </summary>
    public class ImageCheckBox : CheckBox
    {
    }
}
