using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A search text box.
    /// </summary>
    public class ClearTextBox : TextBox
    {
    }
}
