/*
 * Code-behind for the double hop view, doing nothing beyond loading its XAML-defined content in
 * the constructor.
 */
using System.Windows.Controls;

namespace CyviNor.Modules.Locations.Views
{
    /// <summary>
    /// Interaction logic for DoubleHopView.xaml
    /// </summary>
    public partial class DoubleHopView : UserControl
    {
        #region Constructor
        public DoubleHopView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
