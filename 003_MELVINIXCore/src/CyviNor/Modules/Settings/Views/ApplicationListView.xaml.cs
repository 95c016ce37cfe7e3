/*
 * User control whose constructor only calls InitializeComponent, which loads the compiled XAML
 * layout; the class adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

using CyviNor.ViewModels;
namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for ApplicationListView.xaml
    /// </summary>
    public partial class ApplicationListView : UserControl
    {
        #region Construction

        public ApplicationListView() => InitializeComponent();

        #endregion
    }

}
