/*
 * Holds the persisted state of the ThreatProtection agent: notification timestamps, feedback
 * state, observations of agent version mismatches and user choices. Each value is a property whose
 * setter goes through the inherited SetProperty. Load fills the JWT token and the minimum agent
 * version from an IConfiguration. MinimumAgentVersion is excluded from JSON, so its value comes
 * only from the default constant or from Load.
 */
using System;
using System.Text.Json.Serialization;
using MELVINIX.Core.Enums;
using CyviNor.Common.Utils;
using CyviNor.Utils;
using Microsoft.Extensions.Configuration;

namespace CyviNor.Settings
{
    /// <summary>
    /// The ThreatProtection agent's section of the appsettings.json file
    /// </summary>
    public class ThreatProtectionSettingsSection : JsonBase
    {
        /// <summary>
        /// This is the starting value of _minimumAgentVersion, and it stays in place whenever the
        /// configuration supplies no usable value.
        /// </summary>
        private const string DefaultMinimumAgentVersion = "1.1.2.85";

        /// <summary>
        /// Nullable timestamps stay null until they are first set, which keeps an unset value
        /// distinct from any real date.
        /// </summary>
        private DateTime? _firstDefinitionUpdateFailureNotifiedOn;
        private DateTime? _lastDefinitionUpdateFailureNotifiedOn;
        private FeedbackState _feedBackState;
        private DateTime? _firstFeedBackNotificationShownDate;
        private DateTime? _installCompletedOn;
        /// <summary>
        /// This is held as a string rather than a DateTime, so formatting and parsing are left to
        /// the code that sets and reads it.
        /// </summary>
        private string _lastTelemetrySentDate;
        private string _jwtToken;
        private bool _skipAvConflictConfirmation;
        private bool _agentUpdateFailed;
        private string _observedIncompatibleAgentVersions;
        private bool _observedMismatchHadPendingUpdate;
        private DateTime? _observedMismatchFirstSeenOn;
        private bool _observedMismatchDetectionReported;
        private bool _hasEnabledProtectionAlongsideAntivirus;
        private bool _wasAllRealTimeProtectionOff;
        /// <summary>
        /// This is the only boolean field here that starts as true, so a fresh instance keeps this
        /// notification on until it is turned off.
        /// </summary>
        private bool _notifyOnScanCompletedWithNoThreats = true;
        private string _minimumAgentVersion = DefaultMinimumAgentVersion;

        public DateTime? FirstDefinitionUpdateFailureNotifiedOn { get => _firstDefinitionUpdateFailureNotifiedOn; set => SetProperty(ref _firstDefinitionUpdateFailureNotifiedOn, value); }

        public DateTime? LastDefinitionUpdateFailureNotifiedOn { get => _lastDefinitionUpdateFailureNotifiedOn; set => SetProperty(ref _lastDefinitionUpdateFailureNotifiedOn, value); }

        public FeedbackState FeedbackState { get => _feedBackState; set => SetProperty(ref _feedBackState, value); }

        public DateTime? FirstFeedBackNotificationShownDate { get => _firstFeedBackNotificationShownDate; set => SetProperty(ref _firstFeedBackNotificationShownDate, value); }
        public DateTime? InstallCompletedOn { get => _installCompletedOn; set => SetProperty(ref _installCompletedOn, value); }

        public string LastTelemetrySentDate { get => _lastTelemetrySentDate; set => SetProperty(ref _lastTelemetrySentDate, value); }

        public bool SkipAvConflictConfirmation { get => _skipAvConflictConfirmation; set => SetProperty(ref _skipAvConflictConfirmation, value); }

        public bool HasEnabledProtectionAlongsideAntivirus { get => _hasEnabledProtectionAlongsideAntivirus; set => SetProperty(ref _hasEnabledProtectionAlongsideAntivirus, value); }
        public bool WasAllRealTimeProtectionOff { get => _wasAllRealTimeProtectionOff; set => SetProperty(ref _wasAllRealTimeProtectionOff, value); }
        /// <summary>
        /// Load sets this from the JWTToken configuration key. Unlike MinimumAgentVersion, it
        /// carries no JsonIgnore attribute.
        /// </summary>
        public string JwtToken { get => _jwtToken; set => SetProperty(ref _jwtToken, value); }

        public bool AgentUpdateFailed { get => _agentUpdateFailed; set => SetProperty(ref _agentUpdateFailed, value); }

        public string ObservedIncompatibleAgentVersions { get => _observedIncompatibleAgentVersions; set => SetProperty(ref _observedIncompatibleAgentVersions, value); }

        public bool ObservedMismatchHadPendingUpdate { get => _observedMismatchHadPendingUpdate; set => SetProperty(ref _observedMismatchHadPendingUpdate, value); }

        public DateTime? ObservedMismatchFirstSeenOn { get => _observedMismatchFirstSeenOn; set => SetProperty(ref _observedMismatchFirstSeenOn, value); }

        public bool ObservedMismatchDetectionReported { get => _observedMismatchDetectionReported; set => SetProperty(ref _observedMismatchDetectionReported, value); }

        public bool NotifyOnScanCompletedWithNoThreats { get => _notifyOnScanCompletedWithNoThreats; set => SetProperty(ref _notifyOnScanCompletedWithNoThreats, value); }

        /// <summary>
        /// Minimum ThreatProtection agent version accepted by this client build.
        /// Loaded from ThreatProtectionMinimumAgentVersion in the configuration,
        /// defaulting to 1.1.2.85.
        /// </summary>
        [JsonIgnore]
        public string MinimumAgentVersion { get => _minimumAgentVersion; set => SetProperty(ref _minimumAgentVersion, value); }

        /// <summary>
        /// Load the JWT token and the minimum agent version from the configuration
        /// </summary>
        public void Load(IConfiguration configuration)
        {
            // The token is overwritten on every call. When the key is missing, GetValue returns
            // null and clears any earlier token.
            JwtToken = configuration.GetValue<string>("JWTToken");

            var minimumAgentVersion = configuration.GetValue<string>("ThreatProtectionMinimumAgentVersion");
            // A missing, empty or whitespace value leaves the current version unchanged, so the
            // default survives a configuration that lacks this key.
            if (!string.IsNullOrWhiteSpace(minimumAgentVersion))
            {
                MinimumAgentVersion = minimumAgentVersion;
            }
        }
    }
}
