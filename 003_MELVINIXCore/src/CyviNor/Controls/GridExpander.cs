using System.Windows.Controls;

namespace CyviNor.Controls
{
    /// <summary>
    /// The splitter between the two panes of the home screen.
    /// </summary>
    public class GridExpander : GridSplitter
    {
    }
}
