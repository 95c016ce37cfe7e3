/*
 * Holds update-related user state that raises change notifications through SetProperty, plus an
 * update check interval that Load reads from configuration and that JSON serialization skips.
 */
using Microsoft.Extensions.Configuration;

namespace CyviNor.Settings
{
    /// <summary>
    /// Contains settings related to the application's update mechanism.
    /// </summary>
    public class AppUpdateSettingsSection : JsonBase
    {
        private DateTime? _lastUpdateNotificationDismissed;
        public DateTime? LastUpdateNotificationDismissed { get => _lastUpdateNotificationDismissed; set => SetProperty(ref _lastUpdateNotificationDismissed, value); }

        private Version? _lastSnoozedVersion;
        public Version? LastSnoozedVersion { get => _lastSnoozedVersion; set => SetProperty(ref _lastSnoozedVersion, value); }
        private int _updateCheckInterval;

        /// <summary>
        /// Because this is JsonIgnore, the interval never comes from the settings file; Load is its
        /// only source.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int UpdateCheckInterval { get => _updateCheckInterval; set => SetProperty(ref _updateCheckInterval, value); }

        internal void Load(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // GetValue<int> returns 0 when the key is absent, so a missing entry sets the interval
            // to zero.
            UpdateCheckInterval = configuration.GetValue<int>(nameof(UpdateCheckInterval));
        }
    }
}
