using System.Collections.Generic;

namespace MELVINIX.Telemetry.Interfaces
{
    public interface IInternalTelemetryService : ITelemetryService
    {
        void Initialize();

        void Shutdown();

        void ClearUserContext();

        void RecordMetric(string name, double value, IDictionary<string, string> tagProperties = null);
    }
}
