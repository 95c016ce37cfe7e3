using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Services;
using MELVINIX.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Regions;
using Prism.Services.Dialogs;
using VpnSDK;
using VpnSDK.Interfaces;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// What the link-checker tests share: the signed-in VpnSDK stand-in, the program's settings, and recording doubles of the
/// Prism services (the stand-in Prism's own classes build WPF windows and regions).
/// </summary>
internal static class LinkCheckerTestKit
{
    public static readonly ILoggerProvider Logs = NullLoggerProvider.Instance;

    public static AppSettingsManager Settings() => AppSettingsManager.GetInstance(NullLogger.Instance);

    /// <summary>The stand-in SDK, signed in to an account holding the given products (none: the unpaid account).</summary>
    public static async Task<ISDKInternal> SignedInSdkAsync(params string[] products)
    {
        var sdk = new SDKBuilder<ISDKInternal>()
            .SetApiBaseUrl(new UrlSettings().ApiUrls)
            .SetLoggerProviders(new[] { Logs })
            .Create();
        ((StandInSdk)sdk).SetAccount(new StandInAccount { Products = products });
        await sdk.Login("tester@example.test", "secret");
        return sdk;
    }

    public sealed class RecordingRegions : IRegionManager
    {
        public List<(string Region, string View)> Requests { get; } = new();

        public IRegionCollection Regions => throw new NotSupportedException();

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters) => Requests.Add((regionName, source));
    }
}
