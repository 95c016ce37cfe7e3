using System.Text.Json;
using System.Text.Json.Serialization;
using CyviNor.Services;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Core;
using Prism.Events;
using VpnSDK;
using Xunit;
using static MELVINIX.Tests.LinkChecker.LinkCheckerTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// WebMessageHandlerBase's gate: a browser-extension message is processed only for a product the user holds
/// (the products are set on the VpnSDK stand-in's account by the test).
/// </summary>
public class WebMessageHandlerBaseTests
{
    /// <summary>
    /// A handler for the secure browser's messages. The URL travels in clear here: the program's decryption uses the
    /// Windows data protection API, which this test process does not have.
    /// </summary>
    private sealed class SecureBrowserMessages(UserAccountService userAccountService) : WebMessageHandlerBase(userAccountService)
    {
        private sealed class Payload : IWebPayload
        {
            [JsonPropertyName("securedUrl")]
            public string SecuredUrl { get; set; }

            [JsonIgnore]
            public string Url { get; set; }
        }

        public List<string> Processed { get; } = new();

        public override ProductAccess ProductAccess => ProductAccess.SecureBrowser;

        protected override IWebPayload DeserializePayload(JsonElement data) => data.DeserializeOrDefault<Payload>();

        protected override Task<bool> DecryptPayloadAsync(IWebPayload payload)
        {
            payload.Url = payload.SecuredUrl;
            return Task.FromResult(!string.IsNullOrEmpty(payload.Url));
        }

        protected override Task ProcessOperationAsync(IWebPayload payload)
        {
            Processed.Add(payload.Url);
            return Task.CompletedTask;
        }
    }

    private static JsonElement Message(string url) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["securedUrl"] = url });

    [WindowsDesktopFact]
    public async Task Payload_ForAProductTheUserDoesNotHold_IsRefused_AndPassesOnceTheUserHoldsIt()
    {
        var sdk = new SDKBuilder<VpnSDK.Interfaces.ISDKInternal>()
            .SetApiBaseUrl(new MELVINIX.Core.Settings.UrlSettings().ApiUrls)
            .SetLoggerProviders(new[] { Logs })
            .Create();
        var accounts = new UserAccountService(sdk, new RecordingDialogs(), Settings(), new EventAggregator(), Logs, new RecordingTelemetry());
        using var handler = new SecureBrowserMessages(accounts);
        ((StandInSdk)sdk).SetAccount(new StandInAccount { Products = new[] { "cyvinor-vpn" } });
        await sdk.Login("tester@example.test", "secret");
        await WaitUntilAsync(() => accounts.UserProducts != ProductAccess.None);

        await handler.HandleAsync(Message("http://example.test/page"));
        Assert.False(accounts.HasAccess(ProductAccess.SecureBrowser));
        Assert.Empty(handler.Processed);

        ((StandInSdk)sdk).SetAccount(new StandInAccount { Products = new[] { "cyvinor-vpn", "secure-browser" } });
        await accounts.RefreshUserProductAccess();
        await handler.HandleAsync(Message("http://example.test/page"));
        await handler.HandleAsync(Message("not a url"));

        Assert.True(accounts.HasAccess(ProductAccess.SecureBrowser));
        Assert.Equal(new[] { "http://example.test/page" }, handler.Processed);
        await sdk.Logout();
    }
}
