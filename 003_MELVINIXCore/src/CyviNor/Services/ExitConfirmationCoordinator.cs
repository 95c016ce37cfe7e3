using MELVINIX.Assets;
using MELVINIX.Services.Dialogs;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.ThreatProtection;
using CyviNor.Model;
using CyviNor.Utils;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using UILib.Utils;
using static UILib.Utils.Guard;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Strings = MELVINIX.Assets.Strings;

namespace CyviNor.Services
{
    /// <summary>
    /// Listens for shell exit requests and prompts the user to confirm quitting when the
    /// app still has active work in flight (an established VPN connection or a running threat scan).
    /// Cancels the exit on cancel so the app keeps running; otherwise lets the exit proceed.
    /// </summary>
    public class ExitConfirmationCoordinator
    {
        // Dependencies
        private readonly IShellViewModel _shellViewModel;
        private readonly ISDKInternal _sdk;
        private readonly ThreatProtectionService _threatProtectionService;
        private readonly IDialogService _dialogService;
        private readonly ILogger _logger;

        #region Constructor

        public ExitConfirmationCoordinator(IShellViewModel shellViewModel, ISDKInternal sdk, ThreatProtectionService threatProtectionService, IDialogService dialogService, ILoggerProvider loggerProvider)
        {
            Requires.NotNull(shellViewModel, nameof(shellViewModel));
            Requires.NotNull(sdk, nameof(sdk));
            Requires.NotNull(threatProtectionService, nameof(threatProtectionService));
            Requires.NotNull(dialogService, nameof(dialogService));
            Requires.NotNull(loggerProvider, nameof(loggerProvider));

            _shellViewModel = shellViewModel;
            _sdk = sdk;
            _threatProtectionService = threatProtectionService;
            _dialogService = dialogService;
            _logger = loggerProvider.CreateLogger(nameof(ExitConfirmationCoordinator));

            _shellViewModel.ExitConfirmationRequested += OnExitConfirmationRequested;
        }

        #endregion

        #region Private Methods

        private void OnExitConfirmationRequested(ref bool cancel)
        {
            var isVpnConnected = _sdk.IsConnected;
            var isScanInProgress = _threatProtectionService.IsScanInProgress;

            if (!isVpnConnected && !isScanInProgress)
            {
                return; // Nothing in flight - exit silently.
            }

            var message = BuildMessage(isVpnConnected, isScanInProgress);

            bool userConfirmedQuit = false;
            var buttons = new List<DialogAction>
            {
                // Primary button (left): stay in app. Uses Cancel styling so it stands out as the safe default.
                DialogActionHelper.CreateButton(
                    Strings.Cancel,
                    ButtonResult.Cancel,
                    ResourceHelper.CancelButton,
                    visibility: null,
                    alignment: null,
                    isCancel: true,
                    isDefault: true),

                // Secondary button (right): proceed with quit.
                DialogActionHelper.CreateButton(
                    Strings.Quit,
                    ButtonResult.OK,
                    ResourceHelper.SecondaryButton)
            };

            _dialogService.ShowDialog(
                Strings.QuitConfirmationTitle,
                message,
                canBeIgnored: false,
                buttons: buttons,
                callback: dialogResult => userConfirmedQuit = dialogResult?.Result == ButtonResult.OK);

            if (!userConfirmedQuit)
            {
                _logger.LogInformation("Quit cancelled by user.");
                cancel = true;
            }
            else
            {
                _logger.LogInformation("Quit confirmed by user; letting the shell proceed with exit.");
            }
        }

        /// <summary>
        /// Builds the body of the confirmation dialog based on which activity is in flight.
        /// </summary>
        private string BuildMessage(bool isVpnConnected, bool isScanInProgress)
        {
            if (isVpnConnected && isScanInProgress)
            {
                return string.Format(Strings.QuitConfirmationDisconnectAndScan, GetActiveLocationDescription());
            }

            if (isVpnConnected)
            {
                return string.Format(Strings.QuitConfirmationDisconnectOnly, GetActiveLocationDescription());
            }

            // Scan only (no active VPN connection).
            return Strings.QuitConfirmationScanOnly;
        }

        /// <summary>
        /// Renders the active connection's location as a human-readable string.
        /// Returns an empty string when no active connection info is available.
        /// </summary>
        private string GetActiveLocationDescription()
        {
            var connectionInfo = _sdk.ActiveConnectionInformation;
            if (connectionInfo == null)
            {
                return string.Empty;
            }

            ILocationComponent? destination = connectionInfo.RoutingMode == VpnRoutingMode.DoubleHop
                ? DoubleHopDestination.Create(connectionInfo.DoubleHop?.EntryLocation, connectionInfo.DoubleHop?.ExitLocation)
                : SingleHopDestination.Create(connectionInfo.LocationComponent);

            return destination?.ToString() ?? string.Empty;
        }

        #endregion
    }
}
