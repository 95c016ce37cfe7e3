/*
 * Sends EDR control requests over this object's gRPC Channel: the masking flags, the log level and
 * a crash-diagnostics query. Each method creates a fresh LogLevelClient, fills in one request
 * message and awaits a single call, without reading the reply. The constructor sets up an
 * ActivityLoggerManagement that starts with a no-op logger.
 */
using System.ComponentModel;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using EDR_Events;
using MELVINIX.TP.Services;
using MELVINIXCommonLib;
using Tpservices;

namespace MELVINIXMailerService.TP_Services
{
    public enum MaskSetting
    {


        DisablePathMasking,
        DisableUrlMasking

    }

    public enum QueryState
    {
        QueryCrash,
        DoNotQueryCrash


    }

    [Description("EDR")]
    public class Edr: ServiceBase, IDisposable
    {
        public override TPServices Code => TPServices.EDR;

        public IActivityLoggerManagement ActivityLoggerManagement { get; set; }

        public Edr()
        {
            ActivityLoggerManagement = new ActivityLoggerManagement();
        }

        public void Dispose()

        {
        }
        /// <summary>
        /// Only the chosen flag is set on the payload, and the other flag stays absent. Assigning
        /// false still marks the field as present, so an explicit false is sent rather than left
        /// out. For example, maskOption false with DisableUrlMasking sends only DisableUrlMasking =
        /// false.
        /// </summary>
        public async Task MaskSettings(MaskSetting maskSetting, bool maskOption)
        {
            var client = new LogLevelChange.LogLevelClient(this.Channel);

            // Create a new request
            var request = new SecuritySettings();

            var payload = new SecuritySettings.Types.Payload();

            if (maskOption)
            {
                if (maskSetting == MaskSetting.DisablePathMasking)
                {
                    payload.DisablePathMasking = true;
                }
                else if (maskSetting == MaskSetting.DisableUrlMasking)
                {
                    payload.DisableUrlMasking = true;
                }
            }
            else

            {
                if (maskSetting == MaskSetting.DisablePathMasking)
                {
                    payload.DisablePathMasking = false;
                }
                else if (maskSetting == MaskSetting.DisableUrlMasking)
                {
                    payload.DisableUrlMasking = false;
                }

            }
            request.Payload = payload;

            await client.SetMaskConfigurationAsync(request);
        }
        public async Task SetEdrLogLevel(LogConfiguration.Types.LogLevel logLevel)
        {
            var client = new LogLevelChange.LogLevelClient(this.Channel);

            // Create a new request
            var request = new LogConfiguration();

            // Assigning Level marks it present even for Fatal, the zero value, so the level is
            // always written into the request.
            request.Level = logLevel;

            await client.SetLogConfigurationAsync(request);
        }

        public async Task QueryDianostics(QueryState state)
        {
            // QueryCrash sends ClearCrash = true. Any other state sends the request with
            // ClearCrash unset, which serializes to an empty message.
            if (state == QueryState.QueryCrash)
            {
                var client = new LogLevelChange.LogLevelClient(this.Channel);

                // Create a new request
                var request = new QueryDiagnosticsRequest();

                request.ClearCrash = true;
                await client.QueryOpenedCrashesAsync(request);

            }
            else
            {
                var client = new LogLevelChange.LogLevelClient(this.Channel);

                // Create a new request
                var request = new QueryDiagnosticsRequest();

                await client.QueryOpenedCrashesAsync(request);

            }
        }

    }
}
