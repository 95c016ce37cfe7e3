/*
 * Backs the VPN protocol settings page: connection protocol, OpenVPN transport, port, Scramble and
 * DCO. Each setter updates its field, copies the value into the VPN settings and saves. The
 * constructor loads these values, forces OpenVPN when the process is not elevated and clears DCO
 * on a 32-bit x86 process, then subscribes to port-list events and connection-status changes.
 * Scramble and DCO exclude each other, and the adapter install or repair command is enabled only
 * while elevated, disconnected and not already installing.
 */
using System;
using Prism.Mvvm;
using Prism.Commands;
using Prism.Services.Dialogs;
using System.Windows;
using UILib.Utils;
using CyviNor.Services;
using VpnSDK.Enums;
using VpnSDK;
using VpnSDK.Interfaces;
using System.Collections.Generic;
using CyviNor.Events;
using CyviNor.ViewModels.Services;
using System.Runtime;
using System.Runtime.InteropServices;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Prism.Events;

namespace CyviNor.Modules.Settings.ViewModels
{
    public class ProtocolSettingsViewModel : BindableBase
    {
        private readonly ITelemetryService _telemetryService;
        
        private readonly ConnectionService _connectionService;

        private bool _isTapInstalling;

        #region Private Fields

        // List of Ports From Token
        private List<ushort> _availablePorts;
        private SubscriptionToken _refreshAvailablePortsToken;

        #endregion

        /// <summary>
        /// Transport choices offered for OpenVPN.
        /// </summary>
        public List<VpnSDK.Enums.NetworkProtocolType> OpenVpnProtocols { get; } = new List<NetworkProtocolType> { NetworkProtocolType.TCP, NetworkProtocolType.UDP };

        /// <summary>
        /// These defaults last only in design mode, where the constructor returns before reading
        /// settings.
        /// </summary>
        private NetworkConnectionType _connectionProtocol = NetworkConnectionType.Auto;
        private NetworkProtocolType _openVpnProtocol = NetworkProtocolType.TCP;
        private ushort _port = 443;
        private bool _scramble = false;
        private bool _dco = false;

        private DelegateCommand _openVPNInstallRepairCommand;

        public ProtocolSettingsViewModel(
            ISDKInternal sdk, 
            IDialogService dialogs, 
            AppSettingsManager settingsManager,
            IEventAggregator eventAggregator,
            ConnectionService connectionService,
            ITelemetryService telemetryService)
        {
            // In the designer the constructor stops here, leaving the SDK, settings and services
            // unset.
            if (UIHelper.IsInDesignMode(Application.Current.MainWindow))
            {
                return;
            }

            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(dialogs, nameof(dialogs));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));
            Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Guard.Requires.NotNull(connectionService, nameof(connectionService));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));
            
            SDK = sdk;
            SettingsManager = settingsManager;
            Dialogs = dialogs;
            _telemetryService = telemetryService;
            _connectionService = connectionService;
            
            // When not elevated, the protocol is forced to OpenVPN through the property setter, so
            // the choice is also saved; when elevated, the stored protocol is loaded into the
            // field without saving.
            if (!sdk.IsElevated) 
            {
                ConnectionProtocol = NetworkConnectionType.OpenVpn;
            }
            else 
            {
                _connectionProtocol = settingsManager.Settings.Vpn.ConnectionProtocol;
            }

            _port = settingsManager.Settings.Vpn.Port;
            _openVpnProtocol = settingsManager.Settings.Vpn.OpenVpnProtocol;
            _scramble = settingsManager.Settings.Vpn.Scramble;
            // DCO is kept only on a non-x86 process; otherwise it is forced off, and settings are
            // saved only when the stored value was true.
            if (IsDcoSupported)
            {
                _dco = settingsManager.Settings.Vpn.DCO;
            }
            else
            {
                _dco = false;
                if (settingsManager.Settings.Vpn.DCO)
                {
                    settingsManager.Settings.Vpn.DCO = false;
                    settingsManager.Save(false);
                }
                
            }

            if (!sdk.IsElevated)
            {
                _connectionProtocol = NetworkConnectionType.OpenVpn;
            }

            // Wire Up Port Events
            EventAggregator = eventAggregator;
            // Port lists arrive on the UI thread, and the last argument asks Prism to hold a
            // strong reference to the handler; the returned token is kept in a field.
            _refreshAvailablePortsToken = EventAggregator.GetEvent<RefreshAvailablePorts>().Subscribe(ports => AvailablePorts = ports, ThreadOption.UIThread, true);

            // Connection changes alter CanInstallTapDrivers, so the handler refreshes it and the
            // install command.
            SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;
        }

        public List<ushort> AvailablePorts
        {
            get => _availablePorts;
            // Set only by the port event subscription; SetProperty notifies the bound port list.
            private set => SetProperty(ref _availablePorts, value);
        }

        public ISDKInternal SDK { get; set; }
        public AppSettingsManager SettingsManager { get; }
        private IDialogService Dialogs { get; set; }
        private IEventAggregator EventAggregator { get; }
        
        #region Public Properties

        /// <summary>
        /// Like the other setters here, this one saves on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public NetworkConnectionType ConnectionProtocol
        {
            get => _connectionProtocol;
            set
            {
                SetProperty(ref _connectionProtocol, value);
                SettingsManager.Settings.Vpn.ConnectionProtocol = value;
                SettingsManager.Save(false);
            }
        }

        public NetworkProtocolType OpenVpnProtocol
        {
            get => _openVpnProtocol;
            set
            {
                SetProperty(ref _openVpnProtocol, value);
                SettingsManager.Settings.Vpn.OpenVpnProtocol = value;
                SettingsManager.Save(false);
            }
        }

        public ushort Port
        {
            get => _port;
            set
            {
                SetProperty(ref _port, value);
                SettingsManager.Settings.Vpn.Port = value;
                SettingsManager.Save(false);
            }
        }

        public bool Scramble
        {
            get => _scramble;
            set
            {
                SetProperty(ref _scramble, value);
                SettingsManager.Settings.Vpn.Scramble = value;
                // Scramble and DCO exclude each other. Example: with DCO on, setting Scramble to
                // true turns DCO off with a DCO notification and writes both to settings before a
                // single save; turning Scramble off leaves DCO as it is.
                if (value && _dco)
                {
                    SetProperty(ref _dco, false, nameof(DCO));
                    SettingsManager.Settings.Vpn.DCO= false;
                }
                SettingsManager.Save(false);
                RaisePropertyChanged(nameof(IsPortSelectionEnabled));
                RaisePropertyChanged(nameof(IsScrambleDisabledByDco));
                RaisePropertyChanged(nameof(IsDcoDisabledByScramble));
            }
        }

        public bool DCO
        {
            get => _dco;
            set
            {
                SetProperty(ref _dco, value);
                SettingsManager.Settings.Vpn.DCO = value;
                // Mirrors the Scramble setter: enabling DCO clears Scramble, and the three
                // dependent flags are re-announced in every case.
                if (value && _scramble)
                {
                    SetProperty(ref _scramble, false, nameof(Scramble));
                    SettingsManager.Settings.Vpn.Scramble= false;
                }
                SettingsManager.Save(false);
                RaisePropertyChanged(nameof(IsPortSelectionEnabled));
                RaisePropertyChanged(nameof(IsScrambleDisabledByDco));
                RaisePropertyChanged(nameof(IsDcoDisabledByScramble));
            }
        }

        /// <summary>
        /// False only for a 32-bit x86 process; every other architecture reports DCO as supported.
        /// </summary>
        public bool IsDcoSupported => RuntimeInformation.ProcessArchitecture != Architecture.X86;

        /// <summary>
        /// Ports can be chosen only while neither Scramble nor DCO is on.
        /// </summary>
        public bool IsPortSelectionEnabled => !Scramble && !DCO;

        public bool IsScrambleDisabledByDco => DCO;

        public bool IsDcoDisabledByScramble => Scramble;

        /// <summary>
        /// IsTapInstalling is set around the awaited call so the command disables itself while it
        /// runs; the telemetry event is recorded after the call completes.
        /// </summary>
        public DelegateCommand OpenVPNInstallRepairCommand => _openVPNInstallRepairCommand ??= new DelegateCommand(async () =>
        {
            IsTapInstalling = true;
            await _connectionService.TapInstallOrRepair();
            IsTapInstalling = false;
            _telemetryService.RecordEvent("OpenVPN Adapter Install ReInstall");
        }, () => CanInstallTapDrivers);

        public bool IsTapInstalling
        {
            get => _isTapInstalling;
            set
            {
                // Raising CanExecuteChanged here makes bound buttons re-read CanInstallTapDrivers
                // as soon as installation starts or ends.
                SetProperty(ref _isTapInstalling, value);
                RaisePropertyChanged(nameof(CanInstallTapDrivers));
                OpenVPNInstallRepairCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Public Extended Properties

        public bool CanInstallTapDrivers => SDK.IsElevated && !SDK.IsConnected && !IsTapInstalling;

        #endregion Public Extended Properties

        #region Event Handlers

        /// <summary>
        /// Only the install command's availability is refreshed; the previous and current statuses
        /// are not examined.
        /// </summary>
        private void SDK_VpnConnectionStatusChanged(object sender, ConnectionStatus previous, ConnectionStatus current)
        {
            RaisePropertyChanged(nameof(CanInstallTapDrivers));
            OpenVPNInstallRepairCommand.RaiseCanExecuteChanged();
        }

        #endregion Event Handlers
    }
}
