/*
 * Code-behind that only loads the XAML for the link-checker result view.
 */
#nullable disable
namespace MELVINIX.Core.Modules.SecurityTools.Views
{
    public partial class LinkCheckerResultView
    {
        public LinkCheckerResultView()
        {
            InitializeComponent();
        }
    }
}
