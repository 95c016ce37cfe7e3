/*
 * Code-behind for a dialog view: it sets up the components declared in its XAML and adds no
 * behaviour of its own.
 */
using CyviNor.Services.Dialogs;

using System.Windows.Controls;

namespace MELVINIX.Core.Modules.SecurityTools.Views
{
    /// <summary>
    /// Interaction logic for LinkCheckerNegativeFeedbackView.xaml
    /// </summary>
    public partial class LinkCheckerNegativeFeedbackView : DialogControl
    {
        public LinkCheckerNegativeFeedbackView() {
            InitializeComponent();
        }
    }
}
