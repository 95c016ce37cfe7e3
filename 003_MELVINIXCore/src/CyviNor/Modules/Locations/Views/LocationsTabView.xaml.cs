/*
 * Locations tab code-behind; its constructor only loads the XAML-defined content.
 */
using MELVINIX.Core.Views;

namespace CyviNor.Modules.Locations.Views
{
    public partial class LocationsTabView : DynamicPresenterControl
    {
        #region Constructor
        public LocationsTabView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
