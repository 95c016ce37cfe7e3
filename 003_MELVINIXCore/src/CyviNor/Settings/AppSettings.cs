using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using MELVINIX.Core;
using MELVINIX.Core.Settings;
using CyviNor.Enums;
using CyviNor.Utils;
using VpnSDK.Enums;

namespace CyviNor.Settings
{
    /// <summary>
    /// Persisted settings object. Members marked JsonIgnore are not written to the settings file;
    /// Load fills those, plus Urls, ThreatProtection and UpdateSettings, from IConfiguration.
    /// </summary>
    public class AppSettings : JsonBase
    {
        /// <summary>
        /// Application Settings
        /// </summary>
        public AppSettings() { }

        /// <summary>
        /// Null until a culture is loaded or assigned.
        /// </summary>
        private string _culture;
        // Culture name to select i.e. en-us etc..
        public string Culture
        {
            get => _culture;
            set => SetProperty(ref _culture, value);
        }

        /// <summary>
        /// Application configuration for client display elements
        /// </summary>
        public UserSettingsSection User { get; set; } = new UserSettingsSection();

        /// <summary>
        /// Window State Settings
        /// </summary>
        public WindowSettingsSection Window { get; set; } = new WindowSettingsSection();

        /// <summary>
        /// Application configuration for client network settings.
        /// </summary>
        public NetworkSettingsSection Network { get; set; } = new NetworkSettingsSection();

        /// <summary>
        /// Application configuration for vpn settings.
        /// </summary>
        public VpnSettings Vpn { get; set; } = new VpnSettings();

        /// <summary>
        /// URL settings
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public UrlSettings Urls { get; private set; } = new UrlSettings();

        /// <summary>
        /// Application configuration for Threat protection settings.
        /// </summary>
        public ThreatProtectionSettingsSection ThreatProtection { get; set; } = new ThreatProtectionSettingsSection();
        /// <summary>
        /// Application configuration for update settings.
        /// </summary>
        public AppUpdateSettingsSection UpdateSettings { get; set; } = new AppUpdateSettingsSection();

        public SplitTunnelingSettingsSection SplitTunneling { get; set; } = new SplitTunnelingSettingsSection();


        private bool _startAppOnWindowsStartup = true;
        public bool StartAppOnWindowsStartup { get => _startAppOnWindowsStartup; set => SetProperty(ref _startAppOnWindowsStartup, value); }

        private bool _startAppHiddenOnWindowsStartup;
        public bool StartAppHiddenOnWindowsStartup { get => _startAppHiddenOnWindowsStartup; set => SetProperty(ref _startAppHiddenOnWindowsStartup, value); }


        private ThemeColor _theme = ThemeColor.Dark;
        public ThemeColor Theme { get => _theme; set => SetProperty(ref _theme, value); }

        private bool _onConnectedNotification;
        public bool OnConnectedNotification { get => _onConnectedNotification; set => SetProperty(ref _onConnectedNotification, value); }


        private bool _onTerminatedNotification;
        public bool OnTerminatedNotification { get => _onTerminatedNotification; set => SetProperty(ref _onTerminatedNotification, value); }


        public bool OnMinimizeWithActiveSecureBrowserNotification { get; set; } = true;

        private bool _onUnexpectedDisconnectionNotification = true;
        public bool OnUnexpectedDisconnectionNotification { get => _onUnexpectedDisconnectionNotification; set => SetProperty(ref _onUnexpectedDisconnectionNotification, value); }

        private bool _onChangingLocationNotification = true;
        public bool OnChangingLocationNotification { get => _onChangingLocationNotification; set => SetProperty(ref _onChangingLocationNotification, value); }

        private bool _isAnalyticsEnabled = true;
        /// <summary>
        /// Gets a value indicating whether the analytic user prompt should be displayed.
        /// </summary>
        public bool IsAnalyticsEnabled { get => _isAnalyticsEnabled; set => this.SetProperty(ref _isAnalyticsEnabled, value); }

        private bool _isCrashReportEnabled = true;
        /// <summary>
        /// Gets a value indicating whether the crash report user prompt should be displayed.
        /// </summary>
        public bool IsCrashReportEnabled { get => _isCrashReportEnabled; set => this.SetProperty(ref _isCrashReportEnabled, value); }

        private ApplicationCloseType _closeStyle = ApplicationCloseType.ShowDialogAndAsk;
        public ApplicationCloseType CloseStyle { get => _closeStyle; set => SetProperty(ref _closeStyle, value); }


        private bool _isSpeechActive = false;
        public bool IsSpeechActive { get => _isSpeechActive; set => SetProperty(ref _isSpeechActive, value); }

        private bool _onBetaOptIn = false;
        public bool BetaOptIn { get => _onBetaOptIn; set => SetProperty(ref _onBetaOptIn, value); }

        /// <summary>
        /// Not persisted. Load resets this from configuration, with true as the default.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool AutoRenewTPLicense { get; set; } = true;

        private bool _isMigratedFromV3ToV4 = false;
        /// <summary>
        /// Indicates weather or not the local v4 device info has been migrated.
        /// </summary>
        public bool IsMigratedFromV3ToV4 { get => _isMigratedFromV3ToV4; set => SetProperty(ref _isMigratedFromV3ToV4, value); }

        /// <summary>
        /// Starts at 0.0.0 so the seen version is never null in a fresh settings file.
        /// </summary>
        private Version _spotlightSeenVersion = new(0, 0, 0);
        public Version SpotlightSeenVersion { get => _spotlightSeenVersion; set => SetProperty(ref _spotlightSeenVersion, value); }
        private int _spotlightSeenId;
        public int SpotlightSeenID { get => _spotlightSeenId; set => SetProperty(ref _spotlightSeenId, value); }

        private bool _pendingAntivirusOnboarding = false;
        /// <summary>
        /// Indicates weather Antivirus is pending onboarding notification in startup notifier(Overlay, snackbar message).
        /// </summary>
        public bool PendingAntivirusOnboarding { get => _pendingAntivirusOnboarding; set => SetProperty(ref _pendingAntivirusOnboarding, value); }

        private bool _hasScheduledScanBeenAdded = false;
        public bool HasScheduledScanBeenAdded { get => _hasScheduledScanBeenAdded; set => SetProperty(ref _hasScheduledScanBeenAdded, value); }


        /// <summary>
        /// Nullable, with "Country" as the default sort key when no saved value exists.
        /// </summary>
        private string? _locationsOrderBy = "Country";
        public string? LocationsOrderBy { get => _locationsOrderBy; set => SetProperty(ref _locationsOrderBy, value); }

        private ListSortDirection _locationsOrderDirection = ListSortDirection.Ascending;
        public ListSortDirection LocationsOrderDirection { get => _locationsOrderDirection; set => SetProperty(ref _locationsOrderDirection, value); }


        /// <summary>
        /// Not persisted and not set by Load, so it stays null until assigned at runtime.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SecureBrowserCulture { get; set; }

        public bool HasAckedBrowserNewTabTip { get; set; }


        private bool _onAlphaOptIn;
        /// <summary>
        /// Sets or gets the alpha opt in flag to receive early builds of the application installer.
        /// </summary>
        /// <remarks>Setting this property to <see langword="true"/> will disable the <see cref="BetaOptIn"/> property as you can only opt in to one or the other.</remarks>
        public bool AlphaOptIn { get => _onAlphaOptIn; set => SetProperty(ref _onAlphaOptIn, value); }

        private bool? _internalBetaOptIn = null;
        /// <summary>
        /// Sets or gets when the user has opted in to an internal beta build version.  This is saved to the local settings file for the user.
        /// </summary>
        public bool InternalBetaOptIn
        {
            // Serialization reads this getter, so a save writes out the fallback value too.
            // Loading that file calls the setter, and the fallback then stops applying.
            get
            {
                // A null backing field means no explicit choice has been stored, so the value
                // falls back to AppBase.IsInternalBeta(). Once a value is stored, it wins over the
                // fallback.
                return _internalBetaOptIn.HasValue ? _internalBetaOptIn.Value : AppBase.IsInternalBeta();

            }
            // The setter always stores true or false, so the field can never be returned to null
            // through this property.
            set => SetProperty(ref _internalBetaOptIn, value);
        }

        /// <summary>
        /// Returns the user entitlement level.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public MELVINIX.Common.Enums.ProductAccess? Entitlement { get; set; }

        /// <summary>
        /// Only overwrites configuration-driven values. User choices loaded from the settings file
        /// are left unchanged.
        /// </summary>
        public void Load(IConfiguration configuration)
        {
            // Reads the value as a nullable bool so a missing key keeps the default of true
            // instead of becoming false.
            AutoRenewTPLicense = configuration.GetValue<bool?>("AutoRenewTPLicense") ?? true;
            // Entitlement stays null when the key is absent from configuration.
            Entitlement = configuration.GetValue<MELVINIX.Common.Enums.ProductAccess?>("Entitlement");
            // Each section loads its own configuration-driven values. These are JsonIgnore members
            // and are never restored from the settings file.
            Urls.Load(configuration);
            ThreatProtection.Load(configuration);
            UpdateSettings.Load(configuration);
        }
    }
}
