/*
 * Dialog view derived from DialogControl whose constructor only runs InitializeComponent to build
 * the XAML-defined content; no handlers or state are added here.
 */
using System.Windows;
using System.Windows.Controls;

using CyviNor.Services.Dialogs;
using CyviNor.ViewModels;

namespace CyviNor.Modules.Settings.Views
{
    /// <summary>
    /// Interaction logic for RemoveWebApplicationView.xaml
    /// </summary>
    public partial class RemoveWebApplicationView : DialogControl
    {
        #region Construction

        public RemoveWebApplicationView() => InitializeComponent();
        #endregion
    }
}
