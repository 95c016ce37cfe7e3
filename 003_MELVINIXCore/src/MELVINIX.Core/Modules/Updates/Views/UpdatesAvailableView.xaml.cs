/*
 * Code-behind for the updates-available dialog; its constructor only loads the XAML.
 */
using System.Windows.Controls;
using CyviNor.Services.Dialogs;

namespace MELVINIX.Core.Modules.Updates.Views
{
    public partial class UpdatesAvailableView : DialogControl
    {
        public UpdatesAvailableView()
        {
            InitializeComponent();
        }
    }
}
