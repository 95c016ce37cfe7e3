using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// A button of the application's windows.
    /// </summary>
    public class CustomAutomationButton : Button
    {
    }
}
