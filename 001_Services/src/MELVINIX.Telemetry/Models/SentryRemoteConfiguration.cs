using System.Collections.Generic;

namespace MELVINIX.Telemetry.Models
{
    /// <summary>
    /// The remote telemetry document: overrides for the Sentry options and the events to block.
    /// </summary>
    public class SentryRemoteConfiguration
    {
        public string Dsn { get; set; }

        public double? TracesSampleRate { get; set; }

        public int? MaxCacheItems { get; set; }

        public int? CacheFlushTimeoutSeconds { get; set; }

        /// <summary>
        /// Application version prefixes (as given by AssemblyUtility.GetVersionPrefix) whose events are all dropped.
        /// </summary>
        public List<string> BlockedVersions { get; set; }

        /// <summary>
        /// Events whose message contains one of these texts are dropped.
        /// </summary>
        public List<string> BlockedMessages { get; set; }

        /// <summary>
        /// Events carrying an exception of one of these types (full or short name) are dropped.
        /// </summary>
        public List<string> BlockedExceptionTypes { get; set; }
    }
}
