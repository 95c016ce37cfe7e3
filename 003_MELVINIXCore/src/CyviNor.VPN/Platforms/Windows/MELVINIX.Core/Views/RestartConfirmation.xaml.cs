using System.Windows.Controls;
using CyviNor.Services.Dialogs;

namespace MELVINIX.Core.Views
{
    /// <summary>
    /// Interaction logic for RestartConfirmation.xaml
    /// </summary>
    public partial class RestartConfirmation : DialogControl
    {
        public RestartConfirmation()
        {
            InitializeComponent();
        }
    }
}
