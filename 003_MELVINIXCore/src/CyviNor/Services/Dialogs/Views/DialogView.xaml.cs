namespace CyviNor.Services.Dialogs.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DialogView.xaml
    /// </summary>
    public partial class DialogView : DialogControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DialogView"/> class.
        /// </summary>
        public DialogView()
        {
            // Loads the XAML. Window centering and height sizing come from the DialogControl base.
            InitializeComponent();
        }
    }
}
