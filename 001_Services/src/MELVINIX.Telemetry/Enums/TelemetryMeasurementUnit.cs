namespace MELVINIX.Telemetry.Enums
{
    public enum TelemetryMeasurementUnit
    {
        None,
        Count,
        Duration
    }
}
