/*
 * Dialog code-behind that only loads its XAML through InitializeComponent and adds no behavior.
 */
using System.Windows.Controls;
using CyviNor.Services.Dialogs;

namespace MELVINIX.Core.Views
{
    /// <summary>
    /// Interaction logic for LearnMoreConfirmation.xaml
    /// </summary>
    public partial class LearnMoreConfirmation : DialogControl
    {
        public LearnMoreConfirmation()
        {
            InitializeComponent();
        }
    }
}
