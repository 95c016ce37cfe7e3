using System;
using System.Collections.Generic;

namespace MELVINIX.Telemetry.Models
{
    /// <summary>
    /// Settings the telemetry service reads; the host application derives from it.
    /// </summary>
    public abstract class TelemetryConfiguration
    {
        public abstract string TelemetryConnectionString { get; }

        public abstract string ApplicationName { get; }

        public abstract string EventCacheDirectoryPath { get; }

        public abstract bool IsDebugMode { get; }

        public abstract SentryRemoteConfiguration RemoteConfig { get; set; }

        public virtual int MaxCacheItems { get; } = 30;

        public virtual TimeSpan CacheFlushTimeout { get; } = TimeSpan.FromSeconds(1);

        public virtual bool SendPII => false;

        public virtual bool TrackSession => false;

        public virtual bool IsCrashModeEnabled => true;

        public virtual bool IsAnalyticsModeEnabled => true;

        public virtual bool RecordSecurityContextInCaseOfExceptions { get; } = false;

        public virtual bool? IsRunningInAdminMode => null;

        /// <summary>
        /// The user agent sent with telemetry requests, or null to keep the SDK's own.
        /// </summary>
        public string CustomUserAgent
        {
            get
            {
                var userAgent = GetRawUserAgent();
                return string.IsNullOrWhiteSpace(userAgent) ? null : userAgent.Trim();
            }
        }

        public abstract string GetRelease();

        public virtual IDictionary<string, string> GetDynamicTags()
        {
            return new Dictionary<string, string>();
        }

        protected virtual string GetRawUserAgent()
        {
            return null;
        }
    }
}
