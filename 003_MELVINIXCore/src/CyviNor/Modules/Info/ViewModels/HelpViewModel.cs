/*
 * Backs the help screen with two commands. One opens the support centre page; the other publishes
 * ShowTutorialEvent with true so that another part of the app can start the tutorial. Each records
 * a telemetry event.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Events;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using UILib.Utils;
using Logger = Microsoft.Extensions.Logging.ILogger;

namespace CyviNor.Modules.Info.ViewModels
{

    public class HelpViewModel : BindableBase
    {
        private readonly IEventAggregator _aggregator;
        private DelegateCommand _startTutorialCommand;
        /// <summary>
        /// Static, so a single support command is shared by every instance.
        /// </summary>
        private static DelegateCommand _supportCenterCommand;
        /// <summary>
        /// These static fields are reassigned by each constructor. The shared command uses the
        /// values stored by the most recently constructed instance.
        /// </summary>
        private static ITelemetryService _telemetryService;

        private static Logger _logger;

        #region Constructors

        public HelpViewModel(IEventAggregator aggregator, ITelemetryService telemetryService, ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(aggregator, nameof(aggregator));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _aggregator = aggregator;
            _telemetryService = telemetryService;
            _logger = loggerProvider.CreateLogger(nameof(LegalViewModel));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Created lazily on first access. Telemetry is recorded only if the launch did not throw.
        /// Any exception in the block, including one from telemetry, is logged at debug level and
        /// swallowed.
        /// </summary>
        public static DelegateCommand SupportCenterCommand => _supportCenterCommand ?? (_supportCenterCommand = new DelegateCommand(() =>
        {
            try
            {
                ProcessUtils.LaunchUrl(Strings.SupportCenterURL);
                _telemetryService.RecordEvent("Launch Support Centre");
            }
            catch
            {
                _logger.LogDebug("Couldn't launch TOS. You're most likely in debug mode.");
                return;
            }
        }));

        /// <summary>
        /// Created once per instance, on first access.
        /// </summary>
        public DelegateCommand StartTutorialCommand => _startTutorialCommand ?? (_startTutorialCommand = new DelegateCommand(ShowTutorialEvent));

        #endregion

        #region Public Methods

        public void ShowTutorialEvent()
        {
            // The event is published before telemetry, so the tutorial request goes out even if
            // recording the event fails.
            _aggregator.GetEvent<ShowTutorialEvent>().Publish(true);
            _telemetryService.RecordEvent("Show Tutorial");
        }


        #endregion
    }

}
