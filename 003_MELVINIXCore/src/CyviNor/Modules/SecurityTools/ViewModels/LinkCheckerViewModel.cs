/*
 * Shows each link analysis result published through the event aggregator by navigating
 * LinkCheckerService to the result view with the result attached, and raises a tray balloon when
 * the application is minimized. Clicking the balloon restores the window and publishes a module
 * selection for the security tools screen. As a navigation target, the view model accepts every
 * request, clears the navigation journal on arrival, and resets the service's progress flag on
 * entering and on leaving.
 */
using System;
using System.Windows;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Core.Helpers;
using CyviNor.Controls;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Helpers;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Regions;
using UILib.Utils;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;
using VpnSDK.Interfaces;
using Strings = MELVINIX.Assets.Strings;

namespace CyviNor.Modules.SecurityTools.ViewModels
{
    public class LinkCheckerViewModel : BindableProperty, INavigationAware
    {
        // Readonly vars
        private readonly IEventAggregator _aggregator;
        private readonly ILogger _logger;
        
        // Public vars
        public LinkCheckerService LinkCheckerService { get; private set; }

        // Constructores
        public LinkCheckerViewModel(IEventAggregator aggregator,
            LinkCheckerService linkCheckerService,
            ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(linkCheckerService, nameof(linkCheckerService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _aggregator = aggregator;
            LinkCheckerService = linkCheckerService;
            _logger = loggerProvider.CreateLogger(nameof(LinkCheckerViewModel));

            // Handled on the UI thread because it navigates regions and checks the window state.
            _aggregator.GetEvent<PubSubEvent<LinkAnalysisResult>>().Subscribe((result) =>
            {
                // The result is passed under the key ResultData.
                var parameters = new NavigationParameters
                {
                    { "ResultData", result }
                };

                // nameof yields only the bare type name, LinkCheckerResultView, as the navigation
                // target.
                LinkCheckerService.Navigate(nameof(MELVINIX.Core.Modules.SecurityTools.Views.LinkCheckerResultView), parameters);
                
                if (ApplicationUIHelper.IsApplicationMinimized())
                {
                    ShowWindowsNotification(result.Verdict);
                }
            }, ThreadOption.UIThread);
        }
        
        /// <inheritdoc/>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this existing instance for every navigation to the
            // view.
            return true;
        }

        /// <inheritdoc/>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            LinkCheckerService.IsInProgress = false;
        }

        /// <inheritdoc/>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Clearing the journal leaves no back history in the navigation service.
            var journal = navigationContext.NavigationService.Journal;
            journal.Clear();
            LinkCheckerService.IsInProgress = false;
        }

        ///<summary>
        /// Shows a windows balloon notification with a message depending on the link checker result
        /// </summary>
        private void ShowWindowsNotification(LinkRiskLevel verdict)
        {
            // Harmful and Suspected have their own titles; any other verdict value shows the
            // no-threats title.
            string message = verdict switch
            {
                LinkRiskLevel.Harmful => Strings.HarmfulLinkTitle,
                LinkRiskLevel.Suspected => Strings.SuspectedLinkTitle,
                _ => Strings.NoThreatsTitle
            };

            NotificationIcon.ShowImmediate(Strings.BalloonNotificationTitle, message, System.Windows.Forms.ToolTipIcon.Info, () =>
            {
                // The balloon click callback runs on the WPF dispatcher before restoring the
                // window and publishing the event.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    WindowHelper.ShowWindow(WindowState.Normal);
                    this._aggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.SecurityTools);
                });
            });
        }
    }
}
