// Stand-in for Prism's DialogService: resolves the view registered with RegisterDialog, wires its IDialogAware view model and hosts it in a plain Window.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    public class DialogService : IDialogService
    {
        private readonly IContainerExtension _container;

        public DialogService(IContainerExtension container)
        {
            _container = container;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowWindow(name, parameters, callback, false);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowWindow(name, parameters, callback, true);
        }

        private void ShowWindow(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool modal)
        {
            if (!_container.IsRegistered(typeof(object), name))
            {
                throw new InvalidOperationException($"No dialog is registered under the name '{name}' (RegisterDialog).");
            }

            if (_container.Resolve(typeof(object), name) is not FrameworkElement view)
            {
                throw new InvalidOperationException($"The dialog '{name}' is not a FrameworkElement.");
            }

            ViewModelLocator.AutoWireIfUnset(view);
            if (view.DataContext is not IDialogAware dialogAware)
            {
                throw new InvalidOperationException($"The view model of the dialog '{name}' must implement IDialogAware.");
            }

            Window window = new Window
            {
                Content = view,
                DataContext = dialogAware,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));

            Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            if (owner != null && owner != window && owner.IsVisible)
            {
                window.Owner = owner;
            }

            IDialogResult result = null;
            Action<IDialogResult> requestClose = dialogResult =>
            {
                result = dialogResult;
                window.Close();
            };

            dialogAware.RequestClose += requestClose;
            window.Closing += (sender, e) =>
            {
                if (!dialogAware.CanCloseDialog())
                {
                    e.Cancel = true;
                }
            };
            window.Closed += (sender, e) =>
            {
                dialogAware.RequestClose -= requestClose;
                dialogAware.OnDialogClosed();
                callback?.Invoke(result ?? new DialogResult());
                window.Content = null;
            };

            dialogAware.OnDialogOpened(parameters ?? new DialogParameters());

            // The view's bindings attach at DataBind priority: let them carry their values before the window's first layout sizes it.
            window.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);

            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
        }
    }
}
