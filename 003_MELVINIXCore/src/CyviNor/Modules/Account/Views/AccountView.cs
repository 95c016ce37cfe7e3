/*
 * Code-behind for the account tab's view; AccountModule resolves it and publishes it as the tab
 * content.
 */
using CyviNor.Common.Extensions;
using MELVINIX.Core.Views;
using System.Windows;
using System.Windows.Controls;

namespace CyviNor.Modules.Account.Views
{
    /// <summary>
    /// Interaction logic for AccountView.xaml
    /// </summary>
    public partial class AccountView : DynamicPresenterControl
    {
        #region Constructors
        public AccountView()
        {
            // Loads the view's XAML markup.
            InitializeComponent();
        }
        #endregion
    }
}
