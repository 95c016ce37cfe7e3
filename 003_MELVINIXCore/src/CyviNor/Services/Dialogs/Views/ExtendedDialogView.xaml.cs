namespace CyviNor.Services.Dialogs.Views
{
    /// <summary>
    /// Interaction logic for ExtendedDialogView.xaml
    /// </summary>
    public partial class ExtendedDialogView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedDialogView"/> class.
        /// </summary>
        public ExtendedDialogView()
        {
            // This partial names no base class, so any base comes from the XAML side.
            InitializeComponent();
        }
    }
}
