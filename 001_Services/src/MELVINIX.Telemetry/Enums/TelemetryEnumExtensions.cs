using Sentry;

namespace MELVINIX.Telemetry.Enums
{
    internal static class TelemetryEnumExtensions
    {
        public static SentryLevel ToSentryLevel(this TelemetryLevel telemetryLevel)
        {
            switch (telemetryLevel)
            {
                case TelemetryLevel.Debug:
                    return SentryLevel.Debug;
                case TelemetryLevel.Warning:
                    return SentryLevel.Warning;
                case TelemetryLevel.Error:
                    return SentryLevel.Error;
                default:
                    return SentryLevel.Info;
            }
        }

        public static BreadcrumbLevel ToSentryBreadCrumbLevel(this TelemetryLevel telemetryLevel)
        {
            switch (telemetryLevel)
            {
                case TelemetryLevel.Debug:
                    return BreadcrumbLevel.Debug;
                case TelemetryLevel.Warning:
                    return BreadcrumbLevel.Warning;
                case TelemetryLevel.Error:
                    return BreadcrumbLevel.Error;
                default:
                    return BreadcrumbLevel.Info;
            }
        }

        public static MeasurementUnit ToSentryMeasurementUnit(this TelemetryMeasurementUnit measurementUnit)
        {
            switch (measurementUnit)
            {
                case TelemetryMeasurementUnit.Count:
                    return MeasurementUnit.Custom(@"count");
                case TelemetryMeasurementUnit.Duration:
                    return MeasurementUnit.Duration.Second;
                default:
                    return MeasurementUnit.None;
            }
        }
    }
}
