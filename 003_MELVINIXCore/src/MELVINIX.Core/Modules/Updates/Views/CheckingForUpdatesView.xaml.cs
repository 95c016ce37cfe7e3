/*
 * Code-behind for the checking-for-updates dialog; its constructor only loads the XAML.
 */
using CyviNor.Services.Dialogs;
using System.Windows.Controls;

namespace MELVINIX.Core.Modules.Updates.Views
{
    public partial class CheckingForUpdatesView : DialogControl
    {
        public CheckingForUpdatesView()
        {
            InitializeComponent();
        }
    }
}
