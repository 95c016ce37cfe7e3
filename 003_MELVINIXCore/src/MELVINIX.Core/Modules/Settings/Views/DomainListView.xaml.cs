/*
 * Code-behind for the domain list view; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;
using MELVINIX.Common.Extensions;
using MELVINIX.Services.Dialogs;
using CyviNor.Modules.Settings.ViewModels;
using CyviNor.Utils;
using Prism.Services.Dialogs;

namespace CyviNor.Modules.Settings.Views;

public partial class DomainListView
{
    public DomainListView()
    {
        InitializeComponent();
    }
}
