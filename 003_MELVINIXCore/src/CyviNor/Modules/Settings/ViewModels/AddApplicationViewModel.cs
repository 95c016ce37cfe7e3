/*
 * Runs a Prism dialog in which the user picks applications, either from the list that
 * AppListProvider loads or as executable files through a file dialog, and adds them to the
 * AppCacheManager. The constructor starts a load and wraps the provider's items in a sorted view,
 * which FilterText filters after a debounce. Toggled items collect in _selectedApps, whose count
 * decides which command is enabled: Add when it is non-empty and Pick manually when it is empty.
 * Selected web apps, and the web-app host executable, go through a second dialog before they are
 * added. After each reload, the selection is mapped onto the new items by Id.
 */
using MELVINIX.Common.Bindings;
using CyviNor.Enums;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.ViewModels;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using UILib.Utils;

namespace CyviNor.Modules.Settings.ViewModels
{
    [ExcludeFromCodeCoverage]
    public class AddApplicationViewModel : BindableProperty, IDialogAware
    {
        /// <summary>
        /// Delay handed to the debouncer, so a run of keystrokes in FilterText refreshes the view
        /// only after typing pauses.
        /// </summary>
        private const int SearchStartDelay = 250;
        /// <summary>
        /// Property name the view sorts on, so it has to match a property of ApplicationDetails.
        /// </summary>
        private const string SortByField = "DisplayName";
        private const string AddWebApplicationView = "AddWebApplicationView";
        private readonly AppCacheManager _appCacheManager;
        private readonly CollectionViewSource _installedApps;
        private readonly DialogService _dialogService;
        /// <summary>
        /// Items toggled through AppSelectionCommand. Only the count matters to the commands: more
        /// than zero enables Add, and zero enables Pick manually.
        /// </summary>
        private readonly List<ApplicationDetails> _selectedApps = new();
        private readonly DebounceDispatcher _debounceSearchTimer = new(DispatcherPriority.Normal, null);
        /// <summary>
        /// -1 stands for no row selected and is restored after every reload.
        /// </summary>
        private int _selectedIndex = -1;

        public AddApplicationViewModel(AppListProvider appListProvider, AppCacheManager appCacheManager, DialogService dialogService)
        {
            AppListProvider = appListProvider;
            _appCacheManager = appCacheManager;
            _dialogService = dialogService;
            AppListProvider.LoadAsync();
            _installedApps = AppListProvider.CreateViewSource();
            // A blank filter shows every item. Otherwise an item is shown when its DisplayText
            // contains the text, ignoring case, so "CHR" matches "Chrome".
            _installedApps.View.Filter = o => string.IsNullOrWhiteSpace(FilterText) || ((ApplicationDetails)o).DisplayText.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
            _installedApps.View.SortDescriptions.Add(new SortDescription(SortByField, ListSortDirection.Ascending));
            // Removed again in OnDialogClosed, so reloads after the dialog closes do not touch
            // this instance.
            AppListProvider.LoadCompleted += OnAppListProviderLoadCompleted;
            InitCommand();
        }

        public event Action<IDialogResult> RequestClose;

        public DelegateCommand AddCommand { get; private set; }
        public DelegateCommand PickManuallyCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand<ApplicationDetails> AppSelectionCommand { get; private set; }
        public DelegateCommand RefreshAppsCommand { get; private set; }

        public ICollectionView InstalledAppsView => _installedApps.View;

        public string FilterText
        {
            get => Get<string>(defaultValue: null);
            set
            {
                // The text is stored at once, but the view is refreshed only when the debouncer
                // fires.
                Set(value);
                _debounceSearchTimer.Debounce(
                    SearchStartDelay,
                    p => _installedApps.View.Refresh());
            }
        }

        public bool IsBusy
        {
            get => Get<bool>();
            set => Set(value);
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value;
                RaisePropertyChanged();
            }
        }

        public AppListProvider AppListProvider { get; }

        public string Title => MELVINIX.Assets.Strings.AddApplications;

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Clears the shell busy state that OnDialogOpened set.
        /// </summary>
        public void OnDialogClosed()
        {
            AppListProvider.LoadCompleted -= OnAppListProviderLoadCompleted;
            ShellViewModel.SetShellBusyState(false, true);
        }

        public void OnDialogOpened(IDialogParameters parameters) => ShellViewModel.SetShellBusyState(true, true);

        protected virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            RequestClose?.Invoke(dialogResult);
        }

        private void InitCommand()
        {
            // A second click on the same item removes it. Both commands depend on the count, so
            // both are re-evaluated after every toggle.
            AppSelectionCommand = new DelegateCommand<ApplicationDetails>(item =>
            {
                if (_selectedApps.Contains(item))
                {
                    _selectedApps.Remove(item);
                }
                else
                {
                    _selectedApps.Add(item);
                }

                AddCommand.RaiseCanExecuteChanged();
                PickManuallyCommand.RaiseCanExecuteChanged();
            });

            AddCommand = new DelegateCommand(async () =>
            {
                try
                {
                    var result = ButtonResult.OK;
                    // Web apps in the selection need confirmation through AddWebApplicationView
                    // before anything is stored.
                    var selectedWebApps = _selectedApps
                        .Where(app => app.Type == AppType.WindowsWebApp)
                        .ToArray();
                    if (selectedWebApps.Any())
                    {
                        IDialogParameters parameters = null;
                        var webApps = AppListProvider
                            .GetApplications(AppType.WindowsWebApp)
                            .ToArray();
                        // If the provider knows exactly one web app, the selected one is passed
                        // under "Apps" so the dialog can name it. Otherwise the parameters stay
                        // null.
                        if (webApps.Length == 1)
                        {
                            parameters = new DialogParameters
                            {
                                { "Apps", selectedWebApps.First() }
                            };
                        }

                        result = ShowAddWebAppDialog(parameters, out var apps);
                        // Apps returned by the web dialog are appended. They may repeat earlier
                        // selections, and the Distinct call below removes the repeats.
                        if (result == ButtonResult.OK && apps is not null and { Length: > 0 })
                        {
                            _selectedApps.AddRange(apps);
                        }
                    }

                    if (result == ButtonResult.OK)
                    {
                        var appList = _selectedApps.Distinct().ToArray();
                        // Any exception from either awaited call skips RaiseRequestClose and lands
                        // in the catch, so the dialog stays open and shows the error.
                        await AppListProvider.AssertIfNotExist(appList);
                        await _appCacheManager.AddAsync(appList);
                    }
                    else
                    {
                        // The web dialog was not confirmed: items are unmarked, nothing is stored,
                        // and the dialog still closes with that result.
                        ResetSelection();
                    }

                    RaiseRequestClose(new DialogResult(result));
                }
                catch (Exception ex)
                {
                    ShowMessage(MELVINIX.Assets.Strings.InvalidApplication, ex.Message);
                }
            },
            () => _selectedApps.Count > 0);

            CancelCommand = new DelegateCommand(() =>
            {
                ResetSelection();
                RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
            });

            PickManuallyCommand = new DelegateCommand(async () =>
            {
                // Each supported extension becomes a description/pattern pair, and the pairs are
                // joined with "|". An entry with description D and extension .x gives "D
                // (*.x)|*.x".
                var filter = string.Join("|", SplitTunnelingApplication.SupportedExtensions
                    .Select(a => $"{a.Description} (*{a.Extension})|*{a.Extension}"));
                var openFileDlg = new OpenFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    DefaultExt = SplitTunnelingApplication.SupportedExtensions.First().Extension,
                    Filter = filter,
                    CheckFileExists = true,
                    Title = MELVINIX.Assets.Strings.AddApplications,
                    CheckPathExists = true,
                    Multiselect = true
                };
                // Validates the chosen files before the file dialog closes. Setting Cancel there
                // keeps the file dialog open.
                openFileDlg.FileOk += OpenFileDlg_FileOk;

                var result = openFileDlg.ShowDialog();
                if (result == true)
                {
                    ResetSelection();

                    var fileObjects = new List<string>();
                    var installedApp = new List<ApplicationDetails>();
                    foreach (var path in openFileDlg.FileNames)
                    {
                        // Only the web-app host executable, and only while the cache holds no web
                        // app, triggers the web dialog. If that dialog is cancelled, the path is
                        // skipped entirely; otherwise the path is kept and any web apps it
                        // returned are stored too.
                        if (SplitTunnelingApplication.IsWindowsWebAppExePath(path) && _appCacheManager.Any(AppType.WindowsWebApp) == false)
                        {
                            var parameters = new DialogParameters {{"Apps", MELVINIX.Assets.Strings.WWAHost}};
                            var buttonResult = ShowAddWebAppDialog(parameters, out var apps);
                            if (buttonResult == ButtonResult.Cancel)
                            {
                                continue;
                            }

                            if (apps is not null and { Length: > 0 })
                            {
                                installedApp.AddRange(apps);
                            }

                            apps = null;
                        }

                        fileObjects.Add(path);
                    }

                    // Paths and app details are stored through separate AddAsync calls, one for
                    // strings and one for ApplicationDetails.
                    if (fileObjects.Any())
                    {
                        await _appCacheManager.AddAsync(fileObjects.ToArray());
                    }

                    if (installedApp.Any())
                    {
                        await _appCacheManager.AddAsync(installedApp.ToArray());
                    }

                    // Closes only when the file dialog returned true. A false or null result
                    // leaves this dialog open.
                    RaiseRequestClose(new DialogResult(ButtonResult.OK));
                }
            },
            () => _selectedApps.Count == 0);

            RefreshAppsCommand = new DelegateCommand(
                async () =>
                {
                    // When loading finishes, OnAppListProviderLoadCompleted maps the current
                    // selection onto the reloaded items.
                    await AppListProvider
                        .LoadAsync()
                        .ConfigureAwait(false);
                });
        }

        /// <summary>
        /// Only unmarks the items. The _selectedApps list itself keeps its contents.
        /// </summary>
        private void ResetSelection()
        {
            foreach (var app in _selectedApps)
            {
                app.Select(false);
            }
        }

        /// <summary>
        /// Files are checked in order, and the first one that stops the loop ends the check. An
        /// unsupported file or an already cached path shows an error and cancels the close. A host
        /// executable with no cached details ends the loop without cancelling, so later files go
        /// unchecked.
        /// </summary>
        private void OpenFileDlg_FileOk(object sender, CancelEventArgs e)
        {
            if (sender is OpenFileDialog openFileDlg)
            {
                foreach (var fileName in openFileDlg.FileNames)
                {
                    var fileExtension = System.IO.Path.GetExtension(fileName);
                    var fileNameWithoutPath = System.IO.Path.GetFileName(fileName);
                    if (!SplitTunnelingApplication.IsSupportedExtension(fileExtension)
                        || !SplitTunnelingApplication.IsSupportedApplication(fileNameWithoutPath))
                    {
                        var message = string.Format(MELVINIX.Assets.Strings.UnsupportedFileChosen, fileNameWithoutPath);
                        _ = MessageBox.Show(message, MELVINIX.Assets.Strings.InvalidApplication, MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                        break;
                    }

                    if (SplitTunnelingApplication.IsWindowsWebAppExePath(fileName)
                        && _appCacheManager.GetDetails(fileName) is null)
                    {
                        break;
                    }

                    if (_appCacheManager.Contains(fileName))
                    {
                        var message = string.Format(MELVINIX.Assets.Strings.ApplicationAlreadyAdded, fileNameWithoutPath);
                        _ = MessageBox.Show(message, MELVINIX.Assets.Strings.DuplicateApplication, MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                        break;
                    }
                }
            }
        }

        private void OnAppListProviderLoadCompleted()
        {
            // A reload replaces the item objects. Each old selection is looked up by Id and the
            // new instance is marked and kept. Ids the new list lacks drop out of the selection.
            var releaseItems = _selectedApps.ToArray();
            _selectedApps.Clear();
            foreach (var item in releaseItems)
            {
                var app = AppListProvider.GetDetailsById(item.Id);
                if (app is not null)
                {
                    app.IsSelected = true;
                    _selectedApps.Add(app);
                }
            }

            // Refreshes the view over the new items and re-evaluates both commands, because the
            // selection count may have shrunk.
            _installedApps.View.Refresh();
            AddCommand.RaiseCanExecuteChanged();
            PickManuallyCommand.RaiseCanExecuteChanged();
            SelectedIndex = -1;
        }

        private void ShowMessage(string title, string message)
        {
            IsBusy = true;
            _dialogService.ShowMessageBox(title, message);
            IsBusy = false;
            // The dialog is still open after the message, so the shell is set busy again.
            ShellViewModel.SetShellBusyState(true, true);
        }

        private ButtonResult ShowAddWebAppDialog(IDialogParameters dialogParams, out ApplicationDetails[] apps)
        {
            IDialogResult dialogResult = new DialogResult();
            IsBusy = true;
            // If the provider has no web apps, the dialog is skipped: apps is empty and the Result
            // of a fresh DialogResult is returned.
            var isNotEmpty = AppListProvider.GetApplications(AppType.WindowsWebApp).Any();
            if (isNotEmpty)
            {
                // ShowDialog is modal, so the callback has already stored the result when the next
                // line reads it.
                _dialogService.ShowDialog(AddWebApplicationView, dialogParams, result =>
                {
                    dialogResult = result;
                });
                // Only an OK result reads the apps the dialog passed back under "Apps". Any other
                // result yields an empty array.
                apps = dialogResult.Result == ButtonResult.OK
                    ? dialogResult.Parameters.GetValue<ApplicationDetails[]>("Apps")
                    : Array.Empty<ApplicationDetails>();
            }
            else
            {
                apps = Array.Empty<ApplicationDetails>();
            }

            IsBusy = false;
            return dialogResult.Result;
        }
    }
}
