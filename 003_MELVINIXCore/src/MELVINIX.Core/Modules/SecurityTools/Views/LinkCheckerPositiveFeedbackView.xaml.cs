/*
 * Code-behind that only loads the XAML for the positive-feedback link-checker view.
 */
#nullable disable
namespace MELVINIX.Core.Modules.SecurityTools.Views
{
    public partial class LinkCheckerPositiveFeedbackView
    {
        public LinkCheckerPositiveFeedbackView()
        {
            InitializeComponent();
        }
    }
}
