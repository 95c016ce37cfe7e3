using MELVINIX.Assets;

namespace MELVINIX.Core
{
    /// <summary>
    /// The program's start: the application with its resources; AppBase does the rest.
    /// </summary>
    public partial class App : AppBase
    {
        protected override string TelemetryConfigUrl => Strings.TelemetryConfigUrl;

        protected override string DebugTelemetryDsn => Strings.DebugTelemetryDsn;

        protected override string ReleaseTelemetryDsn => Strings.ReleaseTelemetryDsn;
    }
}
