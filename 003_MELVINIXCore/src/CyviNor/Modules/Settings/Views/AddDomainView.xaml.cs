/*
 * Code-behind for a dialog view derived from DialogControl; its constructor only loads the XAML
 * markup and the class adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using CyviNor.Services.Dialogs;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for AddDomainView.xaml
    /// </summary>
    public partial class AddDomainView : DialogControl
    {
        #region Construction

        public AddDomainView() => InitializeComponent();

        #endregion
    }

}
