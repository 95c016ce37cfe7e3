using MELVINIX.Telemetry.Enums;
using System;
using System.Collections.Generic;

namespace MELVINIX.Telemetry.Interfaces
{
    public interface ITelemetryService
    {
        void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info);

        void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info);

        void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null);

        void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string> fingerprint = null);

        void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = @"performance");

        void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = @"performance");
    }
}
