namespace CyviNor.Modules.Settings.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using CyviNor.Services.Dialogs;

    /// <summary>
    /// Interaction logic for AddApplicationView.xaml
    /// </summary>
    public partial class AddApplicationView : DialogControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddApplicationView"/> class.
        /// </summary>
        public AddApplicationView()
        {
            // Loads the XAML. As a DialogControl, a hosting window is centered on its owner and
            // sized to height.
            InitializeComponent();
        }
    }
}
