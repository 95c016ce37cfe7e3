using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A text box for free text input.
    /// </summary>
    public class WaterMarkedTextBox : TextBox
    {
    }
}
