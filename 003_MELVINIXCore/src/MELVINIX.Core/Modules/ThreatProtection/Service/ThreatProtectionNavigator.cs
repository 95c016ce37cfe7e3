/*
 * Switches the threat-protection area's current screen between a tab view model and an error view
 * model. Error navigation loads a code into the shared error view model, makes it current, then
 * has the notification service announce that code; installer exit codes and agent service error
 * codes get separate overloads.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Modules.ThreatProtection.ViewModels;
using MELVINIX.ThreatProtection.Enums;
using static UILib.Utils.Guard;

namespace MELVINIX.Core.Modules.ThreatProtection.Service
{
    public class ThreatProtectionNavigator(
        ThreatProtectionTabViewModel threatProtectionTabViewModel,
        ThreatProtectionErrorViewModel threatProtectionErrorViewModel,
        ThreatProtectionNotificationService threatProtectionNotificationService) : BindableProperty
    {
        /// <summary>
        /// Each navigation reuses these single injected instances, so the error view keeps what its
        /// last SetError stored.
        /// </summary>
        private readonly ThreatProtectionTabViewModel _threatProtectionTabViewModel = Requires.NotNull(threatProtectionTabViewModel, nameof(threatProtectionTabViewModel));
        private readonly ThreatProtectionErrorViewModel _threatProtectionErrorViewModel = Requires.NotNull(threatProtectionErrorViewModel, nameof(threatProtectionErrorViewModel));
        private readonly ThreatProtectionNotificationService _notificationService = Requires.NotNull(threatProtectionNotificationService, nameof(threatProtectionNotificationService));

        public BindableProperty CurrentScreen { get => this.Get<BindableProperty>(); set => this.Set(value); }

        public void NavigateToError(InstallerExitCode exitCode, RequestAction? action = null)
        {
            // Setting the error first means the error view model already holds this code when it
            // becomes current.
            _threatProtectionErrorViewModel.SetError(exitCode, action);
            CurrentScreen = _threatProtectionErrorViewModel;

            // Show notification for the error
            _notificationService.ShowNotificationForExitCode(exitCode, action);
        }

        public void NavigateToTabs()
        {
            CurrentScreen = _threatProtectionTabViewModel;
        }

        /// <summary>
        /// Same steps as the exit-code overload, without an optional action.
        /// </summary>
        public void NavigateToError(AgentServiceErrorCodes agentSericeErrorCode)
        {
            _threatProtectionErrorViewModel.SetError(agentSericeErrorCode);
            CurrentScreen = _threatProtectionErrorViewModel;

            // Show notification for the error
            _notificationService.ShowNotificationForExitCode(agentSericeErrorCode);
        }
    }
}
