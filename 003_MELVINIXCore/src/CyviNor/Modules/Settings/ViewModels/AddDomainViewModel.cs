/*
 * Runs a dialog that adds a domain to the DomainCacheManager. AddDomainAsync switches the SDK's
 * DNS queries on when they are off, validates Url with a timeout, extracts the domain name and
 * rejects names already cached. On success it closes with OK and stores Domain; the finally block
 * restores the DNS setting. Editing Url re-evaluates AddDomainCommand, and ValidationError drives
 * IsValidationError.
 */
using CyviNor.Services;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using VpnSDK.Common.Utilities;
using VpnSDK.Interfaces;
using DomainUtility = CyviNor.Utils.DomainUtility;

namespace CyviNor.Modules.Settings.ViewModels
{
    [ExcludeFromCodeCoverage]
    internal class AddDomainViewModel : MELVINIX.Common.Bindings.BindableProperty, IDialogAware
    {
        private readonly DomainCacheManager _domainCacheManager;
        private readonly AppSettingsManager _settingsManager;
        private readonly ILogger _logger;
        private readonly ISDKInternal _sdk;
        /// <summary>
        /// Created on first access in the AddDomainCommand getter.
        /// </summary>
        private DelegateCommand _addDomainCommand;

        /// <summary>
        /// Timeout given to DomainUtility.IsValidDomain.
        /// </summary>
        private readonly int _timeoutMilliSeconds = 2000;

        public AddDomainViewModel(ISDKInternal sdk, AppSettingsManager settingsManager, DomainCacheManager domainCacheManager, ILoggerProvider loggerProvider)
        {
            _sdk = sdk;
            _settingsManager = settingsManager;
            _domainCacheManager = domainCacheManager;
            _logger = loggerProvider.CreateLogger("AddDomainViewModel");
            CloseDialogCommand = new DelegateCommand(CloseDialog);
            // Starts with the placeholder logo from the application resources. Only DisplayName is
            // filled in when the domain is added.
            Domain = new CyviNor.Model.DomainDetails
            {
                Logo = Application.Current.Resources["UnknownDomain"] as ImageSource
            };
        }

        /// <summary>
        /// The event to raise when the request to close occurs.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closes the Add Domain dialog window.
        /// </summary>
        public DelegateCommand CloseDialogCommand { get; }

        public CyviNor.Model.DomainDetails Domain
        {
            get => Get<CyviNor.Model.DomainDetails>(defaultValue: null);
            set => Set(value);
        }

        public string Url
        {
            get => Get<string>(defaultValue: null);
            set
            {
                Set(value);
                // The getter creates the command on first use, so this call also works before the
                // command has been bound.
                AddDomainCommand.RaiseCanExecuteChanged();
            }
        }

        public string ValidationError
        {
            get => Get<string>(defaultValue: null);
            set
            {
                // Any non-empty message raises the flag, and an empty string clears it, as a
                // successful add does.
                IsValidationError = !string.IsNullOrEmpty(value);
                Set(value);
            }
        }

        public string WarningMessage
        {
            get => Get<string>(defaultValue: null);
            set => Set(value);
        }

        public string Title => MELVINIX.Assets.Strings.AddDomain;

        public bool IsValidationError
        {
            get => Get<bool>();
            set => Set(value);
        }

        /// <summary>
        /// Enabled only while Url is non-empty, so Url's setter has to re-raise CanExecuteChanged.
        /// </summary>
        public DelegateCommand AddDomainCommand => _addDomainCommand ?? (_addDomainCommand = new DelegateCommand(async () =>
        {
            await AddDomainAsync();
        }, () => CanAdd()));

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() =>
            ShellViewModel.SetShellBusyState(false, true);

        public void OnDialogOpened(IDialogParameters parameters) =>
            ShellViewModel.SetShellBusyState(true, true);

        protected virtual void CloseDialog()
        {
            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        protected virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            RequestClose?.Invoke(dialogResult);
        }


        private async Task AddDomainAsync()
        {
            // Set only when this call switched DNS queries on, so the finally block turns them off
            // only if they were off before.
            bool resetAllowDnsQueries = false;
            try
            {
                var domainName = string.Empty;
                if (!_sdk.AllowDnsQueries)
                {
                    _sdk.AllowDnsQueries = true;
                    resetAllowDnsQueries = true;
                }

                // An invalid Url shows the error and keeps the dialog open. The finally block
                // still restores the DNS setting.
                if (!DomainUtility.IsValidDomain(Url, _timeoutMilliSeconds, out string extractedDomain))
                {
                    ValidationError = MELVINIX.Assets.Strings.AddDomainValidationError;
                    return;
                }

                // Duplicates are checked against the name extracted by VpnSDK's DomainUtility, not
                // against the raw input.
                domainName = VpnSDK.Common.Utilities.DomainUtility.ExtractDomainName(extractedDomain);
                if (_domainCacheManager.Contains(domainName))
                {
                    ValidationError = MELVINIX.Assets.Strings.AddDomainAlreadyExistsError;
                    return;
                }

                ValidationError = string.Empty;
                // The dialog closes before the domain is stored. If AddAsync then throws, the
                // error is only logged.
                RaiseRequestClose(new DialogResult(ButtonResult.OK));
                Domain.DisplayName = domainName;
                await _domainCacheManager.AddAsync(Domain);
            }
            catch (Exception ex)
            {
                // Errors are logged only and never shown to the user.
                _logger.LogError(ex, "Exception while adding domain to split tunneling.");
            }
            finally
            {
                if (resetAllowDnsQueries)
                {
                    _sdk.AllowDnsQueries = false;
                }
            }
        }

        private bool CanAdd()
        {
            // Whitespace-only text passes this check. Format is validated only when Add runs.
            return !string.IsNullOrEmpty(Url);
        }
    }
}
