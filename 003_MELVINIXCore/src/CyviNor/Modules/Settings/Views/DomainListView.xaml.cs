/*
 * User control whose constructor only loads its compiled XAML through InitializeComponent; it
 * holds no state or handlers.
 */
using System.Windows;
using System.Windows.Controls;


namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for DomainListView.xaml
    /// </summary>
    public partial class DomainListView : UserControl
    {
        #region Construction

        public DomainListView() => InitializeComponent();

        #endregion
    }
}
