/*
 * View model behind the link-checker result page. It receives a LinkAnalysisResult through the
 * "ResultData" navigation parameter and exposes it as a severity, a comma-joined classification
 * and an optional screenshot. A blur flag can be cleared by the safe-preview command. Navigating
 * away resets all page state, so a reused instance starts blank. It can also send the checked URL
 * to the secure browser by publishing a (url, "LinkChecker") tuple on the event aggregator.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using CyviNor.Common.Utils;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Windows.Media;
using UILib.Utils;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;

namespace MELVINIX.Core.Modules.SecurityTools.ViewModels
{
    public class LinkCheckerResultViewModel : BindableProperty, INavigationAware
    {
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _aggregator;
        private readonly LinkCheckerService _linkCheckerService;

        private DelegateCommand _checkAnotherLinkCommand;
        private DelegateCommand _safePreviewCommand;
        private DelegateCommand _openWithSecureBrowserCommand;
        /// <summary>
        /// Last screen type published on the aggregator; it is updated by the subscription set up
        /// in the constructor.
        /// </summary>
        private ScreenType currentView;

        public LinkCheckerResultViewModel(
            ILoggerProvider loggerProvider, 
            IDialogService dialogService, 
            IEventAggregator aggregator, 
            LinkCheckerService linkCheckerService, 
            UserAccountService userAccountService)
        {
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(linkCheckerService, nameof(linkCheckerService));
            Guard.Requires.NotNull(userAccountService, nameof(userAccountService));

            _dialogService = dialogService;
            _linkCheckerService = linkCheckerService;
            _aggregator = aggregator;
            _logger = loggerProvider.CreateLogger(nameof(LinkCheckerResultViewModel));
            UserAccountService = userAccountService;

            // ThreadOption.PublisherThread runs the handler synchronously on whatever thread
            // publishes, so currentView is updated before Publish returns.
            aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe((screenType) =>
            {
                currentView = screenType;
            },
            ThreadOption.PublisherThread);
        }

        public UserAccountService UserAccountService { get; private set; }

        public LinkAnalysisResult Result
        {
            get => Get<LinkAnalysisResult>();
            set
            {
                // StatusType and LinkClassification are computed from Result and have no backing
                // store, so their change notifications must be raised by hand whenever Result
                // changes.
                Set(value);
                RaisePropertyChanged(nameof(StatusType));
                RaisePropertyChanged(nameof(LinkClassification));
            }
        }

        /// <summary>
        /// A null Result or an unmapped verdict gives Severity.None, for example after
        /// OnNavigatedFrom clears Result.
        /// </summary>
        public Severity StatusType => Result?.Verdict switch
        {
            LinkRiskLevel.Safe => Severity.Good,
            LinkRiskLevel.Suspected => Severity.Warning,
            LinkRiskLevel.Harmful => Severity.Critical,
            _ => Severity.None,
        };

        public string LinkClassification
        {
            // Classification entries are joined with ", ", so ["A", "B"] shows as "A, B"; a null
            // list shows as an empty string.
            get => Result?.Classification != null ? string.Join(", ", Result?.Classification) : string.Empty;
        }

        public bool ShowBlurImage
        {
            get => Get(defaultValue: false);
            set => Set(value);
        }

        public bool Loaded
        {
            get => Get(defaultValue: false);
            set => Set(value);
        }

        public ImageSource Screenshot
        {
            get => Get<ImageSource>();
            set => Set(value);
        }

        /// <summary>
        /// Each command is created on first access and then cached in its field, so bindings always
        /// see the same instance.
        /// </summary>
        public DelegateCommand CheckAnotherLinkCommand => _checkAnotherLinkCommand
            ?? (_checkAnotherLinkCommand = new DelegateCommand(() =>
            {
                _linkCheckerService.Navigate(LinkCheckerService.LinkCheckerView);
            }));

        public DelegateCommand SafePreviewCommand => _safePreviewCommand
            ?? (_safePreviewCommand = new DelegateCommand(() =>
            {
                ShowBlurImage = false;
            }));

        public DelegateCommand OpenWithSecureBrowserCommand => _openWithSecureBrowserCommand
          ?? (_openWithSecureBrowserCommand = new DelegateCommand(() =>
          {
              // Sends the original URL on the tuple event that SecureBrowserWebMessageHandler also
              // publishes on, tagged "LinkChecker" as its source.
              _aggregator.GetEvent<PubSubEvent<(string, string)>>().Publish((Result.OriginalUrl, "LinkChecker"));
          }));

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets the region reuse this instance for every navigation, which is
            // why OnNavigatedFrom must reset state.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Clears every displayed value so the next visit does not briefly show the previous
            // result or screenshot.
            Loaded = false;
            Result = null;
            Screenshot = null;
            ShowBlurImage = false;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            try
            {
                var navigationService = navigationContext?.NavigationService;
                // Clearing the journal leaves no back entry, so the user cannot navigate back to
                // the earlier page from the result.
                navigationService.Journal.Clear();

                Loaded = true;

                // Without a "ResultData" parameter the page still shows as loaded, but with no
                // result.
                if (navigationContext.Parameters.ContainsKey("ResultData"))
                {
                    Result = navigationContext.Parameters.GetValue<LinkAnalysisResult>("ResultData");
                    // Sensitive screenshots start blurred until SafePreviewCommand sets
                    // ShowBlurImage back to false.
                    ShowBlurImage = Result.HasSensitiveScreenshot;

                    if (Result.Screenshot is not null)
                    {
                        Screenshot = Result.Screenshot.ToImageSource();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the navigation data is logged and shown as a generic
                // retry message, so the error does not propagate out of navigation.
                _logger.LogError(ex, "Error parsing navigation data on link-checker result page");

                _dialogService.ShowMessageBox(Strings.ErrorTitle, Strings.PleaseTryAgain, false);
            }
        }
    }
}
