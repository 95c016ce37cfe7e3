using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// The application's combo box.
    /// </summary>
    public class ComboBoxEx : ComboBox
    {
    }
}
