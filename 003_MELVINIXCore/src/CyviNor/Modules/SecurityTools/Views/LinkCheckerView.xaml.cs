using System.Windows.Controls;

namespace CyviNor.Modules.SecurityTools.Views;

/// <summary>
/// Interaction logic for LinkCheckerView.xaml
/// </summary>
public partial class LinkCheckerView : UserControl
{
    /// <summary>
    /// Holds no logic beyond loading its XAML.
    /// </summary>
    public LinkCheckerView()
    {
        InitializeComponent();
    }
}
