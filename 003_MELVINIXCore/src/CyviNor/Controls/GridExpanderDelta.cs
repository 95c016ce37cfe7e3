using CyviNor.Enums;

namespace CyviNor.Controls
{
    /// <summary>
    /// Where the home screen's splitter stands: the pane it opens towards and the thumb's position.
    /// </summary>
    public class GridExpanderDelta
    {
        public GridExpanderDirection Direction { get; set; }

        public double Position { get; set; }
    }
}
