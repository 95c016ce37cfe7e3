/*
 * Shows the application-wide settings as bindable properties, each backed by a field loaded from
 * `SettingsManager.Settings`, and writes every changed value back and saves it. The constructor
 * loads the fields first, reading the startup flags only when the SDK runs elevated. It then
 * subscribes to settings, link-checker, culture-list, account and navigation events so that
 * derived properties such as `ShowAppLanguageWarning` are raised again. The startup toggle creates
 * or deletes a Windows Task Scheduler logon task on a background thread. At construction
 * `VerifyIfStartupTaskIsSet` reconciles the stored flag with the task that actually exists.
 * Changing the language sets four culture objects before the new value is persisted.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Common.Extensions;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Common.Extensions;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UILib.Utils;
using VpnSDK.Common.Helpers;
using VpnSDK.Interfaces;
using WPFLocalizeExtension.Engine;

namespace CyviNor.Modules.Settings.ViewModels;

#region Application Settings tab view model

/// <summary>
/// Setters compare against their backing field and return early on an equal value, so re-binding
/// the same value never saves.
/// </summary>
public class ApplicationSettingsViewModel : BindableBase
{
    private readonly UserAccountService _userAccountService;
    private readonly ITelemetryService _telemetryService;
    private readonly LinkCheckerService _linkCheckerService;
    private readonly IRegionManager _regionManager;
    /// <summary>
    /// These flags mirror fields of `SettingsManager.Settings`. The two startup flags stay false
    /// unless the SDK is elevated at construction.
    /// </summary>
    private bool _startAppOnWindowsStartup, _startAppHiddenOnWindowsStartup, _onConnectedNotification,
        _onTerminatedNotification, _onUnexpectedDisconnectionNotification, _onChangingLocationNotification,
        _onMinimizeWithActiveSecureBrowser, _telemetryAcceptance, _onCrashTelemetryAcceptance;
    private ApplicationCloseType _closeStyle = ApplicationCloseType.ShowDialogAndAsk;
    /// <summary>
    /// `_systemTheme` changes only through the `SystemTheme` setter; nothing shown here loads it
    /// from settings.
    /// </summary>
    private ThemeColor _selectedTheme = ThemeColor.Dark, _systemTheme;
    private ILogger _logger;
    private SortedList<string, string> _languages;
    /// <summary>
    /// `_taskName` is both the scheduled task's name and part of its description.
    /// `_selectedCulture` stays "en" when the stored culture is null or empty. `_exePath` is read
    /// once and later compared with the task's action path.
    /// </summary>
    private string _taskName = Strings.ApplicationName, _selectedCulture = "en", _exePath = PathHelper.GetApplicationFilePath();

    public ApplicationSettingsViewModel(ISDKInternal sdk,
        AppSettingsManager settingsManager,
        ILoggerProvider loggerProvider,
        ITelemetryService telemetryService,
        LinkCheckerService linkCheckerService,
        UserAccountService userAccountService,
        IRegionManager regionManager)
    {
        // In design mode the constructor stops here, so the services and the logger stay
        // unassigned and every field keeps its initializer value.
        if (UIHelper.IsInDesignMode(Application.Current.MainWindow))
        {
            return;
        }

        Guard.Requires.NotNull(sdk, nameof(sdk));
        Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
        Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
        Guard.Requires.NotNull(linkCheckerService, nameof(linkCheckerService));
        Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
        Guard.Requires.NotNull(regionManager, nameof(regionManager));

        _logger = loggerProvider.CreateLogger(nameof(ApplicationSettingsViewModel));
        SettingsManager = settingsManager;
        _telemetryService = telemetryService;
        _linkCheckerService = linkCheckerService;
        _userAccountService = userAccountService;
        _regionManager = regionManager;

        if (!string.IsNullOrEmpty(SettingsManager.Settings.Culture))
        {
            _selectedCulture = SettingsManager.Settings.Culture;
        }

        SDK = sdk;

        // Without elevation the startup flags are not loaded and the scheduled task is not
        // checked.
        if (SDK.IsElevated)
        {
            _startAppHiddenOnWindowsStartup = SettingsManager.Settings.StartAppHiddenOnWindowsStartup;
            _startAppOnWindowsStartup = SettingsManager.Settings.StartAppOnWindowsStartup;

            // This must follow the two loads above, because the verification compares the task it
            // finds with `_startAppOnWindowsStartup`.
            VerifyIfStartupTaskIsSet();
        }

        _selectedTheme = SettingsManager.Settings.Theme;
        _onConnectedNotification = SettingsManager.Settings.OnConnectedNotification;
        _onTerminatedNotification = SettingsManager.Settings.OnTerminatedNotification;
        _onUnexpectedDisconnectionNotification = SettingsManager.Settings.OnUnexpectedDisconnectionNotification;
        _onChangingLocationNotification = SettingsManager.Settings.OnChangingLocationNotification;
        _onMinimizeWithActiveSecureBrowser = SettingsManager.Settings.OnMinimizeWithActiveSecureBrowserNotification;
        _onCrashTelemetryAcceptance = SettingsManager.Settings.IsCrashReportEnabled;
        _telemetryAcceptance = SettingsManager.Settings.IsAnalyticsEnabled;
        _closeStyle = SettingsManager.Settings.CloseStyle;
        // Lets changes made elsewhere to `CloseStyle` or `Culture` reach this view model; see
        // `Settings_PropertyChanged`.
        SettingsManager.Settings.PropertyChanged += Settings_PropertyChanged;
        _linkCheckerService.ProgressChanged += LinkCheckerService_ProgressChanged;
        RepopulateLanguages();

        // When the set of available cultures changes, the language list is rebuilt as a new object
        // and both bound properties are raised so the view re-reads them.
        LocalizeDictionary.Instance.MergedAvailableCultures.CollectionChanged +=
            (_, _) =>
            {
                RepopulateLanguages();
                RaisePropertyChanged(nameof(SelectedCulture));
                RaisePropertyChanged(nameof(Languages));
            };

        // Only a change to `UserProducts` matters here, since product access feeds both the
        // warning and `HasSecureBrowserAccess`.
        _userAccountService.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(UserAccountService.UserProducts))
            {
                return;
            }

            RaisePropertyChanged(nameof(ShowAppLanguageWarning));
            RaisePropertyChanged(nameof(HasSecureBrowserAccess));
        };

        // If the link-checker region is not registered yet, no navigation handler is attached and
        // the warning is refreshed only by the other events.
        var navigationService = _regionManager.GetRegionOrDefault("LinkCheckerNavigationRegion")?.NavigationService;

        if (navigationService != null)
        {
            navigationService.Navigated += (_, _) => RaisePropertyChanged(nameof(ShowAppLanguageWarning));
        }
    }

    public AppSettingsManager SettingsManager { get; }

    public SortedList<string, string> Languages => _languages;

    public bool ShowAppLanguageWarning => ShowLanguageWarning();

    public bool HasSecureBrowserAccess => _userAccountService.HasAccess(ProductAccess.SecureBrowser);

    /// <summary>
    /// Accepts a two-letter language code. A valid new code switches the UI culture, persists the
    /// code and refreshes the lists whose text depends on the language.
    /// </summary>
    public string SelectedCulture
    {
        get => _selectedCulture;
        set
        {
            if (_selectedCulture == value)
            {
                return;
            }

            // Matching is case-insensitive on the two-letter name, so "DE" matches a German
            // culture. Without a match the setter changes nothing, saves nothing and raises
            // nothing.
            var foundCulture = LocalizeDictionary.Instance.MergedAvailableCultures
                                                 .FirstOrDefault(c =>
                                                     c.TwoLetterISOLanguageName.Equals(value, StringComparison.OrdinalIgnoreCase));

            // Make sure we have a culture to use
            if (foundCulture == null)
            {
                return;
            }

            // Any exception while building or applying the culture is only logged, and the code is
            // still stored and saved below.
            try
            {
                var localizeDictionary = LocalizeDictionary.Instance;
                var newCultureInfo = new CultureInfo(value);

                // WPFLocalize doesn't provide a way to give it a culture name via a string so we have to manually set everything
                Strings.Culture = newCultureInfo;
                CultureInfo.CurrentUICulture = newCultureInfo;
                CultureInfo.CurrentCulture = newCultureInfo;
                localizeDictionary.Culture = newCultureInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while switching language.");
            }

            SettingsManager.Settings.Culture = value;
            SetProperty(ref _selectedCulture, value);
            SettingsManager.Save(false);

            // Both lists are built anew on every read, so raising them makes bound controls fetch
            // them again under the new culture.
            RaisePropertyChanged(nameof(ThemeColors));
            RaisePropertyChanged(nameof(ApplicationCloseTypes));
            RaisePropertyChanged(nameof(ShowAppLanguageWarning));
        }
    }

    public ThemeColor SystemTheme
    {
        get => _systemTheme;
        set => SetProperty(ref _systemTheme, value);
    }

    public ThemeColor SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (_selectedTheme == value)
            {
                return;
            }

            // `ChangeColor` runs first, so if it throws neither the stored theme nor the field
            // changes and no save happens.
            try
            {
                ResourceHelper.ChangeColor(value);
                SettingsManager.Settings.Theme = value;
                SetProperty(ref _selectedTheme, value);
                SettingsManager.Save(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while switching theme.");
            }
        }
    }

    /// <summary>
    /// Returns a new list on every read.
    /// </summary>
    public List<ThemeColor> ThemeColors => new() { ThemeColor.Dark, ThemeColor.Light };

    public List<ApplicationCloseType> ApplicationCloseTypes =>
        new()
        {
            ApplicationCloseType.ShowDialogAndAsk,
            ApplicationCloseType.HideToSystemTray,
            ApplicationCloseType.QuitApplication
        };

    /// <summary>
    /// The field is set before the task is updated, and turning startup off also clears the
    /// hidden-start flag through its own setter, which saves too.
    /// </summary>
    public bool StartAppOnWindowsStartup
    {
        get => _startAppOnWindowsStartup;
        set
        {
            if (_startAppOnWindowsStartup == value)
            {
                return;
            }

            SetProperty(ref _startAppOnWindowsStartup, value);
            SettingsManager.Settings.StartAppOnWindowsStartup = value;
            // Returns at once; the task is created or deleted later on a thread-pool thread.
            AddStartupTask(_startAppOnWindowsStartup);

            if (!_startAppOnWindowsStartup)
            {
                StartAppHiddenOnWindowsStartup = false;
            }

            SettingsManager.Save(false);
        }
    }

    public bool StartAppHiddenOnWindowsStartup
    {
        get => _startAppHiddenOnWindowsStartup;
        set
        {
            if (_startAppHiddenOnWindowsStartup == value)
            {
                return;
            }

            SetProperty(ref _startAppHiddenOnWindowsStartup, value);
            SettingsManager.Settings.StartAppHiddenOnWindowsStartup = value;
            SettingsManager.Save(false);
        }
    }

    public bool OnConnectedNotification
    {
        get => _onConnectedNotification;
        set
        {
            if (_onConnectedNotification == value)
            {
                return;
            }

            SetProperty(ref _onConnectedNotification, value);
            SettingsManager.Settings.OnConnectedNotification = value;
            SettingsManager.Save(false);
        }
    }

    public bool OnTerminatedNotification
    {
        get => _onTerminatedNotification;
        set
        {
            if (_onTerminatedNotification == value)
            {
                return;
            }

            SetProperty(ref _onTerminatedNotification, value);
            SettingsManager.Settings.OnTerminatedNotification = value;
            SettingsManager.Save(false);
        }
    }

    public bool OnUnexpectedDisconnectionNotification
    {
        get => _onUnexpectedDisconnectionNotification;
        set
        {
            if (_onUnexpectedDisconnectionNotification == value)
            {
                return;
            }

            SetProperty(ref _onUnexpectedDisconnectionNotification, value);
            SettingsManager.Settings.OnUnexpectedDisconnectionNotification = value;
            SettingsManager.Save(false);
        }
    }

    public bool OnChangingLocationNotification
    {
        get => _onChangingLocationNotification;
        set
        {
            if (_onChangingLocationNotification == value)
            {
                return;
            }

            SetProperty(ref _onChangingLocationNotification, value);
            SettingsManager.Settings.OnChangingLocationNotification = value;
            SettingsManager.Save(false);
        }
    }

    /// <summary>
    /// Stored as `OnMinimizeWithActiveSecureBrowserNotification` in settings.
    /// </summary>
    public bool OnMinimizeWithActiveSecureBrowser
    {
        get => _onMinimizeWithActiveSecureBrowser;
        set
        {
            if (_onMinimizeWithActiveSecureBrowser == value)
            {
                return;
            }

            SetProperty(ref _onMinimizeWithActiveSecureBrowser, value);
            SettingsManager.Settings.OnMinimizeWithActiveSecureBrowserNotification = value;
            SettingsManager.Save(false);
        }
    }

    public ApplicationCloseType CloseStyle
    {
        get => _closeStyle;
        set
        {
            if (_closeStyle == value)
            {
                return;
            }

            SetProperty(ref _closeStyle, value);
            SettingsManager.Settings.CloseStyle = value;
            SettingsManager.Save(false);
        }
    }

    /// <summary>
    /// Stored as `IsAnalyticsEnabled` in settings.
    /// </summary>
    public bool TelemetryAcceptance
    {
        get => _telemetryAcceptance;
        set
        {
            if (_telemetryAcceptance == value)
            {
                return;
            }

            SetProperty(ref _telemetryAcceptance, value);
            SettingsManager.Settings.IsAnalyticsEnabled = value;
            SettingsManager.Save(false);
        }
    }

    /// <summary>
    /// Stored as `IsCrashReportEnabled` in settings.
    /// </summary>
    public bool OnCrashTelemetryAcceptance
    {
        get => _onCrashTelemetryAcceptance;
        set
        {
            if (_onCrashTelemetryAcceptance == value)
            {
                return;
            }

            SetProperty(ref _onCrashTelemetryAcceptance, value);
            SettingsManager.Settings.IsCrashReportEnabled = value;
            SettingsManager.Save(false);
        }
    }

    public ISDKInternal SDK { get; set; }

    /// <summary>
    /// Fire-and-forget: callers don't wait for it, and any failure is only logged. With false it
    /// deletes the task named `_taskName`; the false argument keeps a missing task from raising an
    /// error.
    /// </summary>
    private void AddStartupTask(bool startOnStartup)
    {
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var scheduler = new TaskService();

                if (!startOnStartup)
                {
                    scheduler.RootFolder.DeleteTask(_taskName, false);

                    return;
                }

                var td = scheduler.NewTask();

                // The task starts 10 seconds after a user logs on.
                var logonTrigger = new LogonTrigger { Delay = TimeSpan.FromSeconds(10) };

                td.Triggers.Add(logonTrigger);
                // Runs with the highest privileges, matching the elevation that the startup
                // settings need.
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.RunOnlyIfNetworkAvailable = false;
                td.Settings.RunOnlyIfIdle = false;
                td.Settings.ExecutionTimeLimit = TimeSpan.Zero; // Infinite

                // Launches the current executable with "--taskscheduler", using the executable's
                // folder as the working directory.
                td.Actions.Add(new ExecAction(_exePath, "--taskscheduler",
                    Path.GetDirectoryName(_exePath)));

                td.RegistrationInfo.Description = $"{_taskName} startup.";
                scheduler.RootFolder.RegisterTaskDefinition(_taskName, td);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create Windows startup task.");
            }
        });
    }

    /// <summary>
    /// Handles only `CloseStyle` and `Culture`. It writes the fields directly instead of calling
    /// the setters, so no save is triggered and, for culture, no `CultureInfo` is applied.
    /// </summary>
    private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SettingsManager.Settings.CloseStyle):
                _closeStyle = SettingsManager.Settings.CloseStyle;
                RaisePropertyChanged(nameof(CloseStyle));

                break;

            case nameof(SettingsManager.Settings.Culture):
                // An empty or null stored culture leaves the current selection unchanged.
                if (!string.IsNullOrEmpty(SettingsManager.Settings.Culture))
                {
                    SetProperty(ref _selectedCulture, SettingsManager.Settings.Culture, nameof(SelectedCulture));
                }

                break;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. If the task exists but the flag is false, the flag is turned
    /// on and saved, and the checks below then run with it set. If the flag is true but no task
    /// exists, the task is created. When both exist, the task is enabled if needed and re-created
    /// if its executable path differs.
    /// </summary>
    private void VerifyIfStartupTaskIsSet()
    {
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            var scheduler = new TaskService();

            try
            {
                // The name must match `_taskName` exactly (ordinal `==`), and only the root folder
                // is searched.
                var task = scheduler.RootFolder.Tasks.FirstOrDefault(x => x.Name == _taskName);

                // Found the startup but its value was false, meaning it was probably switched in the Windows Task Manager so change it in our app.
                if (task != null && !_startAppOnWindowsStartup)
                {
                    _startAppOnWindowsStartup = true;
                    // `PropertyChanged` is raised on the display thread because this code runs off
                    // the UI thread.
                    UIHelper.RunOnDisplayThread(() => RaisePropertyChanged(nameof(StartAppOnWindowsStartup)));
                    SettingsManager.Settings.StartAppOnWindowsStartup = true;
                    SettingsManager.Save(false);

                    _logger.LogWarning("Detected the Startup Task, but the property was false. changing the property to true");
                }

                // Could not find the startup task, but the setting was true, so add it in
                if (task == null && _startAppOnWindowsStartup)
                {
                    AddStartupTask(true);

                    _logger.LogWarning("Could not detect the Startup Task. Creating it because the setting says it should be there.");
                }

                // Stops here when startup is off or the task was just queued for creation, since
                // there is no existing task to check.
                if (!_startAppOnWindowsStartup || task == null)
                {
                    return;
                }

                if (!task.Enabled)
                {
                    task.Enabled = true;

                    _logger.LogWarning("Detected the Startup Task but it was disabled. Enabling it.");
                }

                // Only the first action is checked, and only when it is an `ExecAction`.
                if (task.Definition.Actions.Count > 0 && task.Definition.Actions[0] is ExecAction execAction)
                {
                    // The path comparison ignores case, as Windows paths do.
                    if (!string.Equals(execAction.Path, _exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Exe path changed after an update, delete it and make it again
                        scheduler.RootFolder.DeleteTask(_taskName, false);
                        AddStartupTask(true);

                        _logger.LogWarning("Updated the startup task path.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not detect the current state of the Startup Task.");
            }
        });
    }

    /// <summary>
    /// Link-check progress can change both `IsInProgress` and the last result language, so the
    /// warning is re-evaluated.
    /// </summary>
    private void LinkCheckerService_ProgressChanged()
    {
        RaisePropertyChanged(nameof(ShowAppLanguageWarning));
    }

    /// <summary>
    /// Evaluates as (culture differs from the last link-check language AND (a check is running OR
    /// the result view is shown)) OR (the secure-browser culture is set, differs from the culture,
    /// and the user has secure-browser access). Example: selected "en" with `LastResultLanguage`
    /// "de" while a check runs gives true.
    /// </summary>
    private bool ShowLanguageWarning()
    {
        // User hasn't already opt'ed to change to the new language, 
        // but we've started changing the language from and this view is active OR we are currently checking links. 
        // Or the secure browser data is different from the current selected culture.
        return !_selectedCulture.Equals(_linkCheckerService.LastResultLanguage, StringComparison.OrdinalIgnoreCase) &&
               (_linkCheckerService.IsInProgress || _regionManager.IsCurrentView("LinkCheckerNavigationRegion",
                   "LinkCheckerResultView")) || (SettingsManager?.Settings?.SecureBrowserCulture != null &&
                                                           !SettingsManager.Settings.SecureBrowserCulture.Equals(
                                                               _selectedCulture,
                                                               StringComparison.OrdinalIgnoreCase)
                                                           && _userAccountService.HasAccess(ProductAccess.SecureBrowser));
    }

    private void RepopulateLanguages()
    {
        // A new list each time: the view's binding sees a change only when the property holds another object.
        _languages = new SortedList<string, string>();

        foreach (var culture in LocalizeDictionary.Instance.MergedAvailableCultures)
        {
            // Cultures sharing a two-letter name, such as en-US and en-GB under "en", add only the
            // first one met. Keys sort alphabetically and values are native names with a capital
            // first letter.
            if (!_languages.ContainsKey(culture.TwoLetterISOLanguageName))
            {
                _languages.Add(culture.TwoLetterISOLanguageName, culture.NativeName.CapitalizeFirstLetter());
            }
        }
    }
}

#endregion
