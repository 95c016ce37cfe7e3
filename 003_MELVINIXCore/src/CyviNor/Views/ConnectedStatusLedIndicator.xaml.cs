/*
 * Code-behind for a user control that only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace CyviNor.Views;

/// <summary>
/// Interaction logic for ConnectedStatusLedIndicator.xaml
/// </summary>
public partial class ConnectedStatusLedIndicator : UserControl
{
    #region Constructor

    public ConnectedStatusLedIndicator()
    {
        InitializeComponent();
    }

    #endregion
}
