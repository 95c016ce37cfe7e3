namespace MELVINIX.Telemetry.Enums
{
    public enum TelemetryLevel
    {
        Debug,
        Info,
        Basic,
        Events,
        Metadata,
        Product,
        Warning,
        Error
    }
}
