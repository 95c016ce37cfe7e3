/*
 * Code-behind for the tutorial view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Main.Views
{

    public partial class TutorialView : UserControl
    {
        public TutorialView()
        {
            InitializeComponent();
        }
    }
}
