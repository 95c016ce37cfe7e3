using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using Bootstrapper.ValueConverters;
using MELVINIX.Assets;

namespace Bootstrapper.Installer
{
    /// <summary>
    /// The interactive installer's window: status, progress and the install (or uninstall) button of its view model.
    /// Built in code, so the assembly holds no BAML that InteractiveInstaller would load as brand resources.
    /// </summary>
    public class MainView : Window
    {
        public MainView(MainViewModel viewModel)
        {
            DataContext = viewModel;
            Title = Strings.ApplicationName;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var status = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
            status.SetBinding(TextBlock.TextProperty, nameof(MainViewModel.Status));

            var progress = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100 };
            progress.SetBinding(RangeBase.ValueProperty, nameof(MainViewModel.Progress));

            var installButton = new Button { MinWidth = 100, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            installButton.SetBinding(ContentControl.ContentProperty, nameof(MainViewModel.InstallText));
            installButton.SetBinding(ButtonBase.CommandProperty, nameof(MainViewModel.InstallCommand));
            installButton.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.IsBusy))
            {
                Converter = new InverseBooleanToVisibilityConverter { True = Visibility.Collapsed, False = Visibility.Visible }
            });

            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children = { status, progress, installButton }
            };

            SourceInitialized += (sender, e) => viewModel.WindowHandle = new WindowInteropHelper(this).Handle;
        }
    }
}
