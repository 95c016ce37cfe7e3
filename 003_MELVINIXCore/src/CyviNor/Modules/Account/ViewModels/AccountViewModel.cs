/*
 * Supplies the account tab with the signed-in user's email, tier, status text and renewal date,
 * and a logout command. These values change only when the SDK's AuthenticationStatusChanged event
 * fires; until then they stay at Unknown. A culture change in the app settings re-raises the
 * formatted renewal date. LogoutCommand signs out through the account service and records a
 * telemetry event.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using CyviNor.Services;
using MELVINIX.Telemetry.Interfaces;
using System.Collections.Generic;
using CyviNor.Enums;
using Microsoft.Extensions.Logging;
using CyviNor.Common.Extensions;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using UILib.Utils;
using Strings = MELVINIX.Assets.Strings;

namespace CyviNor.Modules.Account.ViewModels
{
    public class AccountViewModel : BindableBase
    {
        #region Constants
        /// <summary>
        /// Abbreviated month name, two-digit day and four-digit year, formatted with the current
        /// culture.
        /// </summary>
        const string _dateFormat = "MMM dd, yyyy";
        #endregion

        #region Fields
        private readonly UserAccountService _accountService;
        private readonly ITelemetryService _telemetryService;
        private readonly ILogger _logger;

        private DelegateCommand<string> _launchCommand;
        private string _email;
        private AccountStatus _tier;
        private DateTime? _renewalDate;
        private string _accountStatus;
        private DelegateCommand _logoutCommand;
        /// <summary>
        /// Set while a logout is running, so CanLogout refuses a second one.
        /// </summary>
        private bool _loggingOut;
        private AppSettingsManager _settingsManager;
        #endregion

        #region Constructor
        public AccountViewModel(ISDKInternal sdk, AppSettingsManager settingsManager, UserAccountService accountService, ILoggerProvider loggerProvider, ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(accountService, nameof(accountService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            SDK = sdk;
            _settingsManager = settingsManager;
            _accountService = accountService;
            _telemetryService = telemetryService;

            _logger = loggerProvider.CreateLogger(nameof(AccountViewModel));

            // The formatted date depends on the culture, so it is raised again when the setting
            // changes, even though RenewalDate itself stays the same.
            _settingsManager.Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_settingsManager.Settings.Culture))
                    RaisePropertyChanged(nameof(RenewalDateFormatted));
            };

            // No user data is read here; the values stay at their defaults until this event fires.
            SDK.AuthenticationStatusChanged += SDK_AuthenticationStatusChanged;
            Tier = VpnSDK.Enums.AccountStatus.Unknown;
        }
        #endregion

        #region Properties
        public ISDKInternal SDK { get; set; }

        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value); }
        }

        public string AccountStatus
        {
            get { return _accountStatus; }
            set { SetProperty(ref _accountStatus, value); }
        }

        public AccountStatus Tier
        {
            get { return _tier; }
            set { SetProperty(ref _tier, value); }
        }

        /// <summary>
        /// Null gives the Unknown text; otherwise the date is formatted with the pattern above and
        /// passed through CapitalizeFirstLetter.
        /// </summary>
        public string RenewalDateFormatted => RenewalDate == null ? Strings.Unknown : RenewalDate.Value.ToString(_dateFormat).CapitalizeFirstLetter();

        public DateTime? RenewalDate
        {
            get { return _renewalDate; }
            set
            {
                SetProperty(ref _renewalDate, value);
                // RenewalDateFormatted has no backing field, so its change is raised by hand after
                // each set.
                RaisePropertyChanged(nameof(RenewalDateFormatted));
            }
        }

        /// <summary>
        /// Created on first read and reused after that; null or empty URLs are ignored.
        /// </summary>
        public DelegateCommand<string> LaunchUrlCommand => _launchCommand = _launchCommand ??
            new DelegateCommand<string>((url) =>
            {
                if (!string.IsNullOrEmpty(url))
                {
                    ProcessUtils.LaunchUrl(url);
                }
            });

        /// <summary>
        /// Created once, with CanLogout as its guard.
        /// </summary>
        public DelegateCommand LogoutCommand => _logoutCommand = _logoutCommand ??
            new DelegateCommand(async () =>
            {
                try
                {
                    _loggingOut = true;
                    await _accountService.Logout();
                    var tagProperties = new List<KeyValuePair<string, string>>
                    {
                        new ("from_screen", LogOutActionType.AccountScreen.GetDescription())
                    };
                    // Telemetry is recorded only when Logout completes without throwing; a failure
                    // is logged and not rethrown.
                    _telemetryService.RecordEvent("Logout", tagProperties);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while logging out");
                }
                finally
                {
                    // Runs after both success and failure, so a later logout is not blocked.
                    _loggingOut = false;
                }
            }, CanLogout);
        #endregion

        #region Private methods
        private bool CanLogout()
        {
            // Needs a signed-in user and no logout already in progress.
            return SDK.User != null && !_loggingOut;
        }

        private void SDK_AuthenticationStatusChanged(object sender, AuthenticationStatus args)
        {
            // Raised first, so the logout button reflects the new user state even if reading the
            // account below throws.
            LogoutCommand.RaiseCanExecuteChanged();
            try
            {
                var user = SDK.User;
                if (user == null)
                {
                    Email = string.Empty;
                    AccountStatus = Strings.Unknown;
                    Tier = VpnSDK.Enums.AccountStatus.Unknown;
                    RenewalDate = null;
                }
                else
                {
                    // Falls back to the VPN credential's user name when the account has no email
                    // address.
                    Email = user.EmailAddress ?? user.VpnCredential.UserName;
                    Tier = user.Status;
                    // Unknown status with no expiry gives Unknown; otherwise a cancelled account
                    // or a missing expiry gives Expired, and anything else gives Active. An active
                    // tier with no expiry date therefore reads Expired.
                    AccountStatus = (user.Status == VpnSDK.Enums.AccountStatus.Unknown && user.SubscriptionExpiry == null) ? Strings.Unknown :
                       (user.Status == VpnSDK.Enums.AccountStatus.Cancelled || user.SubscriptionExpiry == null) ? Strings.Expired : Strings.Active;
                    RenewalDate = user.SubscriptionExpiry;
                }
            }
            catch(Exception ex)
            {
                // Logged and not rethrown, so any values already assigned above stay in place.
                _logger.LogError(ex, "Error while processing AuthenticationStatusChanged event");
            }
        }
        #endregion
    }
}
