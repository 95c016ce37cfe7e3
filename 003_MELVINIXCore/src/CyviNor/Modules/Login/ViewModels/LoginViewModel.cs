/*
 * Drives the login screen: it loads saved credentials at construction, signs in through the SDK
 * and, on success, saves the trimmed username and encrypted password and records telemetry. The
 * shown view switches between the login form and a progress view based on State, which both the
 * login command and the SDK's AuthenticationStatusChanged event set. Username, Password and State
 * setters each refresh LoginCommand's can-execute, which needs both fields filled and the status
 * NotAuthenticated. Failures from the SDK login become a LoginError message plus a log entry and a
 * telemetry exception tagged with its kind and whether it came from auto-login.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using UILib.Extensions;
using UILib.Utils;

using CyviNor.Dtos;
using CyviNor.Extensions;
using CyviNor.Modules.Locations.Views;
using CyviNor.Modules.Login.Views;
using CyviNor.Services;
using CyviNor.Views;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

using MELVINIX.Common.Helpers;
using MELVINIX.Core;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;

using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

using System.Security;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

namespace CyviNor.Modules.Login.ViewModels
{
    public class LoginViewModel : BindableBase
    {
        private readonly ITelemetryService _telemetryService;
        private readonly UserAccountService _userAccountService;
        #region Fields
        private UserControl _mainContent;
        private DelegateCommand _loginCommand;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private bool _isShowPassword;
        private bool _isPasswordFocused;
        private bool _isPasswordVisibleFocused;
        private DelegateCommand _showHidePasswordCommand;
        private DelegateCommand<string> _launchCommand;
        /// <summary>
        /// Starts as NotAuthenticated so CanLogin can pass before the SDK has reported any status.
        /// </summary>
        private AuthenticationStatus _state = AuthenticationStatus.NotAuthenticated;
        private string _loginError;
        private string _progressText;
        private bool _isLoginError;
        private bool _isLoggingIn;
        private bool _isUsernameFocused = true;
        /// <summary>
        /// Set only when the constructor starts a login from saved credentials; reported as the
        /// auto_login tag on both the success event and the failure telemetry.
        /// </summary>
        private bool _isAutoLogin = false;
        #endregion

        #region Constructor

        readonly ILogger _logger;

        /// <summary>
        /// The logger is created before anything else because the decryption catch below logs
        /// through it.
        /// </summary>
        public LoginViewModel(ISDKInternal sdk, NotAuthorisedView notAuthorizedView, InProgressView inProgressView, IDialogService dialogs, AppSettingsManager settingsManager, ILoggerProvider loggerProvider, ITelemetryService telemetryService, UserAccountService userAccountService)
        {
            #region ** logger init **
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            _logger = loggerProvider.CreateLogger("LoginViewModel");
            #endregion


            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(notAuthorizedView, nameof(notAuthorizedView));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(inProgressView, nameof(inProgressView));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));

            SDK = sdk;
            // From here on State follows every status the SDK raises, and each State change may
            // switch MainContent.
            SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
            SettingsManager = settingsManager;
            _telemetryService = telemetryService;
            _userAccountService = userAccountService;

            #region init views

            NotAuthorisedView = notAuthorizedView;
            // Both views bind to this view model, so the login form and the progress view share
            // one set of properties.
            NotAuthorisedView.DataContext = this;

            InProgressView = inProgressView;
            InProgressView.DataContext = this;
            #endregion

            // resolve the dialogs
            Dialogs = dialogs;

            // Load the saved Username (if any)
            Username = SettingsManager.Settings.User.Username;
            // A saved password that can't be decrypted becomes null rather than stopping
            // construction; the empty check below then skips auto-login and the form is shown
            // instead.
            try
            {
                // if there is a saved password, try and decrypt it
                Password = SettingsManager.Settings.User.Password.Decrypt(AppBase.Entropy);
            }
            catch (Exception ex)
            {
                // if there is a problem with decrypting the password just clear it out and fail silently
                // the likeliest reason is they were registered in a previous version with a different Entropy key
                Password = null;
                _logger.LogWarning(ex, "Failed to decrypt data.");
                _telemetryService.RecordException(ex);
            }

            // Automatically login if both the Username and Password are valid
            if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                // Shows the loading progress view up front, since the NotAuthenticated to
                // InProgress change made by the command does not swap views (see the State
                // setter).
                _isAutoLogin = true;
                ProgressText = MELVINIX.Assets.Strings.Loading;
                MainContent = inProgressView;

                // The command's delegate is async, so Execute returns at its first await and the
                // constructor finishes while the SDK login is still running.
                LoginCommand.Execute();
            }
            else
            {
                // wait for the user to log in
                State = AuthenticationStatus.NotAuthenticated;
            }
        }

        #endregion

        #region Properties

        public UserControl MainContent
        {
            get => _mainContent;
            set => SetProperty(ref _mainContent, value);
        }

        public AppSettingsManager SettingsManager { get; }

        public string ProgressText
        {
            get => _progressText;
            set
            {
                SetProperty(ref _progressText, value);
            }
        }

        public string Username
        {
            get => _username;
            set
            {
                SetProperty(ref _username, value, nameof(Username));
                // Lets any bound control re-query CanLogin after every edit, so the command
                // becomes available as soon as both fields are non-empty.
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                SetProperty(ref _password, value, nameof(Password));
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        public AuthenticationStatus State
        {
            get => _state;
            set
            {
                // The previous value is captured before SetProperty so a logout (Authenticated to
                // InProgress) can be told apart from a login (NotAuthenticated to InProgress).
                var oldState = _state;

                SetProperty(ref _state, value);
                LoginCommand.RaiseCanExecuteChanged();

                // NotAuthenticated always shows the form; for example a failed login moves
                // InProgress to NotAuthenticated and brings the form back with LoginError set.
                // Other transitions leave MainContent unchanged.
                if (value == AuthenticationStatus.NotAuthenticated)
                {
                    MainContent = NotAuthorisedView;
                }
                else if (oldState == AuthenticationStatus.Authenticated && value == AuthenticationStatus.InProgress)
                {
                    ProgressText = MELVINIX.Assets.Strings.LoggingOut;
                    MainContent = InProgressView;
                }
            }
        }

        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set => SetProperty(ref _isLoggingIn, value, nameof(IsLoggingIn));
        }

        public bool IsLoginError
        {
            get => _isLoginError;
            set => SetProperty(ref _isLoginError, value, nameof(IsLoginError));
        }

        public DelegateCommand<string> LaunchUrlCommand
        {
            get
            {
                if (_launchCommand == null)
                {
                    // Created once on first access and reused; the URL comes from the command
                    // parameter.
                    _launchCommand = new DelegateCommand<string>(url => { ProcessUtils.LaunchUrl(url); });
                }
                return _launchCommand;
            }
        }

        public DelegateCommand LoginCommand
        {
            get
            {
                if (_loginCommand == null)
                {
                    // The async lambda runs fire-and-forget; CanLogin is the can-execute
                    // predicate, re-evaluated each time a setter calls RaiseCanExecuteChanged.
                    _loginCommand = new DelegateCommand(async () =>
                    {
                        // Resets focus and password visibility and clears any earlier error before
                        // the attempt, on the display thread so bound controls are updated from
                        // the UI thread.
                        UIHelper.RunOnDisplayThread(() =>
                        {
                            IsPasswordFocused = false;
                            IsPasswordVisibleFocused = false;
                            IsShowPassword = false;
                            IsUsernameFocused = true;

                            LoginError = string.Empty;
                            IsLoggingIn = true;
                        }); // end of run on display thread

                        // Ignores the request while a login is running or after success; a second
                        // Execute during InProgress returns here without calling the SDK.
                        if (State == AuthenticationStatus.Authenticated || State == AuthenticationStatus.InProgress)
                        {
                            return;
                        }

                        try
                        {
                            _telemetryService.AddBreadcrumbs("User login initiated", TelemetryLevel.Info);

                            // Moving from NotAuthenticated to InProgress makes CanLogin false, so
                            // the command cannot start again while the SDK call is pending.
                            State = AuthenticationStatus.InProgress;

                            var trimmedUsername = Username?.Trim();
                            // ConfigureAwait(true) resumes on the captured context, so the
                            // settings writes and property sets that follow run where the command
                            // started.
                            await SDK.Login(Username?.Trim(), Password).ConfigureAwait(true);

                            // Only reached when Login returns without throwing, so settings keep
                            // the credentials of the last successful login; the username is stored
                            // trimmed, e.g. " bob " is saved as "bob", while the password is
                            // stored as typed.
                            SettingsManager.Settings.User.Username = trimmedUsername;

                            try
                            {
                                // An encryption failure is logged and recorded but does not fail
                                // the login; the stored password value is then left as it was.
                                SettingsManager.Settings.User.Password = Password.Encrypt(AppBase.Entropy);
                            }
                            catch (Exception ex)
                            {
                                // if there is a problem with encrypting the password just fail silently
                                _logger.LogWarning(ex, "Failed to Encrypt data.");
                                _telemetryService.RecordException(ex);
                            }

                            SettingsManager.Save();

                            // Clears the fields only after they have been saved, which also makes
                            // CanLogin false through the setters.
                            Username = string.Empty;
                            Password = string.Empty;

                            _telemetryService.AddBreadcrumbs("User authenticated successfully", TelemetryLevel.Info);

                            // Tag values are strings: auto_login becomes "True" or "False" from
                            // bool.ToString, and the entitlement tags from the account service are
                            // appended after the two fixed ones.
                            var tagProperties = new List<KeyValuePair<string, string>> {
                                    new KeyValuePair<string, string>("use_for_geolocation", "1"),
                                    new KeyValuePair<string, string>("auto_login", _isAutoLogin.ToString())
                            };

                            var tags = _userAccountService.GetEntitlementTags();
                            tagProperties.AddRange(tags);

                            _telemetryService.RecordEvent("User Logged In", tagProperties);
                        }
                        catch (EndpointsUnreachableException endpointsUnreachableException)
                        {
                            LoginError = MELVINIX.Assets.Strings.EndpointsUnreachableException;
                            _logger.LogInformation(endpointsUnreachableException, $"{endpointsUnreachableException.Message}");
                            RecordLoginException(endpointsUnreachableException, "endpoints_unreachable_exception");
                        }
                        catch (ServerListException serverListException)
                        {
                            LoginError = MELVINIX.Assets.Strings.ServerListError;
                            _logger.LogInformation(serverListException, $"{serverListException.Message}");
                            RecordLoginException(serverListException, "serverlist_exception");
                        }
                        catch (APIException apiException)
                        {
                            // The message comes from the SDK's localized text for the API error
                            // type rather than a fixed string.
                            LoginError = SDK.GetLocalizedApiError(apiException.ErrorType);
                            _logger.LogInformation(apiException, $"{apiException.Message}");
                            RecordLoginException(apiException, "api_exception");
                        }
                        catch (Exception e)
                        {
                            // Only this catch resets State itself; returning to NotAuthenticated
                            // shows the form again and lets CanLogin pass.
                            State = AuthenticationStatus.NotAuthenticated;
                            LoginError = MELVINIX.Assets.Strings.GeneralError;
                            _logger.LogInformation(e, $"{e.Message}");
                            RecordLoginException(e, "general_exception");
                        }
                        finally
                        {
                            // Runs on every exit from the try, success or failure, so the
                            // logging-in flag is cleared even when Login throws.
                            UIHelper.RunOnDisplayThread(() =>
                            {
                                IsLoggingIn = false;
                            }); // end of run on display thread
                        }
                    }, CanLogin);
                }
                return _loginCommand;
            }
        }

        public bool IsShowPassword
        {
            get => _isShowPassword;
            set => SetProperty(ref _isShowPassword, value);
        }

        public bool IsUsernameFocused
        {
            get => _isUsernameFocused;
            set => SetProperty(ref _isUsernameFocused, value);
        }

        public bool IsPasswordFocused
        {
            get => _isPasswordFocused;
            set => SetProperty(ref _isPasswordFocused, value);
        }


        public bool IsPasswordVisibleFocused
        {
            get => _isPasswordVisibleFocused;
            set => SetProperty(ref _isPasswordVisibleFocused, value);
        }

        public DelegateCommand ShowHidePasswordCommand
        {
            get
            {
                if (_showHidePasswordCommand == null)
                {
                    _showHidePasswordCommand = new DelegateCommand(() =>
                    {
                        // Moves focus to the password box that matches the current visibility:
                        // with IsShowPassword true the visible box gets focus, otherwise the
                        // masked one.
                        IsPasswordVisibleFocused = IsShowPassword;
                        IsPasswordFocused = !IsShowPassword;
                    });
                }
                return _showHidePasswordCommand;
            }
        }

        public string LoginError
        {
            get => _loginError;
            set
            {
                // The flag is set before the message, so a null or empty error clears IsLoginError
                // and any text sets it.
                IsLoginError = !string.IsNullOrEmpty(value);
                SetProperty(ref _loginError, value);
            }
        }

        private ISDKInternal SDK { get; set; }

        private InProgressView InProgressView { get; set; }

        private NotAuthorisedView NotAuthorisedView { get; set; }

        /// <summary>
        /// Gets the UI Dialogs
        /// </summary>
        private IDialogService Dialogs { get; set; }
        #endregion

        #region Methods

        private void SDK_AuthenticationStatusChanged(object sender, AuthenticationStatus authStatus)
        {
            State = authStatus;
        }

        private bool CanLogin()
        {
            // A whitespace-only username passes this check and is trimmed to an empty string
            // before it reaches the SDK.
            return
                !string.IsNullOrEmpty(Username)
                && !string.IsNullOrEmpty(Password)
                && State == AuthenticationStatus.NotAuthenticated;
        }

        private void RecordLoginException(Exception exception, string exceptionType)
        {
            // Each failure is tagged with whether it came from auto-login, a fixed Login context
            // and the short kind passed by each catch, such as api_exception.
            var properties = new List<KeyValuePair<string, string>>{
                    new KeyValuePair<string, string>("auto_login", _isAutoLogin.ToString()),
                    new KeyValuePair<string, string>("error_context", "Login"),
                    new KeyValuePair<string, string>("error_type", exceptionType)
                };

            _telemetryService.RecordException(exception, properties);
        }

        #endregion
    }
}
