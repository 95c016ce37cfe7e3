namespace MELVINIX.Telemetry.Enums
{
    public enum TelemetryServiceType
    {
        Sentry
    }
}
