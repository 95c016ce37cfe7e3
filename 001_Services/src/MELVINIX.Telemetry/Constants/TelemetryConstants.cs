namespace MELVINIX.Telemetry.Constants
{
    public static class TelemetryConstants
    {
        public static class Events
        {
            public const string AntivirusDetected = @"Antivirus Detected";
            public const string InvalidJWT = @"Invalid JWT";
            public const string ScanStarted = @"Scan Started";
            public const string ScanCompleted = @"Scan Completed";
            public const string ScanFailed = @"Scan Failed";
            public const string ScheduleScanCreated = @"Schedule Scan Created";
            public const string ScheduleScanCreateFailed = @"Schedule Scan Create Failed";
            public const string ScheduleScanSaveFailed = @"Schedule Scan Save Failed";
            public const string ScheduledScansConfigured = @"threat_protection.scheduled_scans_configured";
        }
    }
}
