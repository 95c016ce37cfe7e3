// Stand-in for XAML Map Control's MapTileLayer: a map layer that loads no tiles; it shows its Background, if one is set.
using System.Windows.Controls;

namespace MapControl
{
    public class MapTileLayer : Panel
    {
    }
}
