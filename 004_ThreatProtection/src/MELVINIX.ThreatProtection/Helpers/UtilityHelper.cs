/*
 * Adds an extension method that maps a Serilog event level to the matching LogConfiguration log
 * level of the service contract.
 */
using Serilog.Events;
using Tpservices;

namespace MELVINIX.ThreatProtection.Helpers;

internal static class UtilityHelper
{
    public static LogConfiguration.Types.LogLevel Convert(this LogEventLevel logLevel)
    {
        // Serilog's Verbose level, and any level not listed, falls back to Information, not Debug.
        return logLevel switch
        {
            LogEventLevel.Fatal => LogConfiguration.Types.LogLevel.Fatal,
            LogEventLevel.Error => LogConfiguration.Types.LogLevel.Error,
            LogEventLevel.Warning => LogConfiguration.Types.LogLevel.Warning,
            LogEventLevel.Information => LogConfiguration.Types.LogLevel.Information,
            LogEventLevel.Debug => LogConfiguration.Types.LogLevel.Debug,
            _ => LogConfiguration.Types.LogLevel.Information
        };
    }
}
