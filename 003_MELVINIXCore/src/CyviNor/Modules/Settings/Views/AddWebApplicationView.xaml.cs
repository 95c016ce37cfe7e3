/*
 * Dialog view derived from DialogControl whose constructor only runs InitializeComponent to load
 * the XAML content; it adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

using CyviNor.Services.Dialogs;
using CyviNor.ViewModels;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for AddWebApplicationView.xaml
    /// </summary>
    public partial class AddWebApplicationView : DialogControl
    {
        #region Construction

        public AddWebApplicationView() => InitializeComponent();

        #endregion
    }

}
