/*
 * Listens on the UI thread for screen selections. When the security tools screen is chosen, it
 * opens LinkCheckerView in the link checker region, unless that region already reports an active
 * view. Other screen types are ignored.
 */
using MELVINIX.Core.Common.Extensions;
using MELVINIX.Core.Views;
using CyviNor.Enums;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using UILib.Utils;

namespace CyviNor.Modules.SecurityTools.ViewModels
{
	public class SecurityToolsViewModel : BindableBase
	{
        // Readonly vars
        private readonly IRegionManager _regionManager;
		private readonly IEventAggregator _aggregator;
		private readonly ILogger _logger;
		private readonly IDialogService _dialogService;
        private readonly LinkCheckerService _linkCheckerService;
        // Constructor
        public SecurityToolsViewModel(
            IRegionManager regionManager,
			IEventAggregator aggregator,
            LinkCheckerService linkCheckerService,
			ILoggerProvider loggerProvider,
			IDialogService dialogService)
        {
            Guard.Requires.NotNull(regionManager, nameof(regionManager));
			Guard.Requires.NotNull(aggregator, nameof(aggregator));
			Guard.Requires.NotNull(linkCheckerService, nameof(linkCheckerService));
			Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
			this._regionManager = regionManager;
			this._aggregator = aggregator;
			this._dialogService = dialogService;
            this._linkCheckerService = linkCheckerService;
			_logger = loggerProvider.CreateLogger(nameof(SecurityToolsViewModel));

			this._aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe((screenType) =>
			{
				if (screenType == ScreenType.SecurityTools)
				{
					// Any view already active in the region is kept, so selecting the screen again
					// does not reset it to LinkCheckerView.
					if (!_regionManager.HasActiveView(LinkCheckerService.LinkCheckerNavigationRegion))
					{
						// nameof yields the bare type name, LinkCheckerView, which is used as the
						// navigation target.
						_linkCheckerService.Navigate(nameof(CyviNor.Modules.SecurityTools.Views.LinkCheckerView));
					}
				}
			}, ThreadOption.UIThread);
        }
    }
}
