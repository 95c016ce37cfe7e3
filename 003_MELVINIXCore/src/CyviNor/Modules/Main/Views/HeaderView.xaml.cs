using System.Windows.Controls;

namespace CyviNor.Modules.Main.Views
{
    /// <summary>
    /// Interaction logic for HeaderView.xaml
    /// </summary>
    public partial class HeaderView : UserControl
    {
        /// <summary>
        /// There is no code-behind logic beyond loading the XAML markup.
        /// </summary>
        public HeaderView()
        {
            InitializeComponent();
        }
    }
}
