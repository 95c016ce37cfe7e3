using MELVINIX.Telemetry.Models;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINIX.Telemetry.Services
{
    /// <summary>
    /// Decides whether an event is dropped by the block lists of the remote configuration.
    /// </summary>
    internal class SentryEventFilter
    {
        private readonly string _appVersionPrefix;

        public SentryEventFilter(string appVersionPrefix)
        {
            _appVersionPrefix = appVersionPrefix ?? string.Empty;
        }

        public bool IsBlocked(SentryEvent sentryEvent, SentryRemoteConfiguration remoteConfig)
        {
            if (sentryEvent == null || remoteConfig == null)
                return false;

            if (remoteConfig.BlockedVersions != null && remoteConfig.BlockedVersions.Any(v => !string.IsNullOrEmpty(v) && string.Equals(v.Trim(), _appVersionPrefix, StringComparison.OrdinalIgnoreCase)))
                return true;

            var message = sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message;
            if (!string.IsNullOrEmpty(message) && ContainsAny(message, remoteConfig.BlockedMessages))
                return true;

            if (remoteConfig.BlockedExceptionTypes != null && remoteConfig.BlockedExceptionTypes.Count > 0)
            {
                foreach (var exceptionType in GetExceptionTypes(sentryEvent))
                {
                    if (remoteConfig.BlockedExceptionTypes.Any(t => IsSameType(exceptionType, t)))
                        return true;
                }
            }

            return false;
        }

        private static bool ContainsAny(string text, IEnumerable<string> values)
        {
            return values != null && values.Any(v => !string.IsNullOrEmpty(v) && text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static IEnumerable<string> GetExceptionTypes(SentryEvent sentryEvent)
        {
            for (var ex = sentryEvent.Exception; ex != null; ex = ex.InnerException)
                yield return ex.GetType().FullName;

            if (sentryEvent.SentryExceptions != null)
            {
                foreach (var sentryException in sentryEvent.SentryExceptions)
                {
                    if (!string.IsNullOrEmpty(sentryException.Type))
                        yield return sentryException.Type;
                }
            }
        }

        private static bool IsSameType(string fullName, string blocked)
        {
            if (string.IsNullOrWhiteSpace(blocked) || string.IsNullOrEmpty(fullName))
                return false;

            blocked = blocked.Trim();
            return string.Equals(fullName, blocked, StringComparison.Ordinal)
                || fullName.EndsWith("." + blocked, StringComparison.Ordinal);
        }
    }
}
