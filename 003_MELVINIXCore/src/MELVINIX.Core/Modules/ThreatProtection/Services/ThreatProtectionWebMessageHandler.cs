/*
 * Takes requests from web apps about web protection, decrypts the URL and report id they carry,
 * and acts on the "AddToAllowList" operation by adding the item to the allow list in the
 * background. DeserializePayload turns the JSON into the private Payload type. DecryptPayloadAsync
 * then fills in its plaintext Url and ReportId, and ProcessOperationAsync dispatches on the
 * operation string. The allow-list work runs on the thread pool and reports back through
 * telemetry, a tray notification or a NotificationEvent. Failure messages are shown only to users
 * who have web protection access.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Core;
using MELVINIX.Core.Services;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Controls;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Tpservices;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.Services;

/// <summary>
/// Handles the routing and a particular request which is received from Web Apps.
/// </summary>
public class ThreatProtectionWebMessageHandler : WebMessageHandlerBase
{
    /// <summary>
    /// Matched exactly against the payload's operation (case-sensitive string switch) and also sent
    /// as the telemetry Action value.
    /// </summary>
    private const string AddToAllowList = "AddToAllowList";

    #region Constructors and Private Properties

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="webProtectionService"><see cref="WebProtectionService"/></param>
    /// <param name="loggerProvider">Logger Provider</param>
    /// <param name="tokenCryptoService">Encrypt and Decrypt requests token</param>
    /// <param name="userAccountService"><see cref="UserAccountService"/></param>
    /// <param name="aggregator"><see cref="IEventAggregator"/></param>
    public ThreatProtectionWebMessageHandler(
        WebProtectionService webProtectionService,
        ILoggerProvider loggerProvider,
        TokenCryptoService tokenCryptoService,
        UserAccountService userAccountService,
        IEventAggregator aggregator,
        ITelemetryService telemetryService) : base(userAccountService)
    {
        // Each dependency is checked against null before any field is assigned.
        Guard.Requires.NotNull(webProtectionService, nameof(webProtectionService));
        Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
        Guard.Requires.NotNull(tokenCryptoService, nameof(tokenCryptoService));
        Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
        Guard.Requires.NotNull(aggregator, nameof(aggregator));
        Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

        _webProtectionService = webProtectionService;
        // The logger category is this class's name.
        Logger = loggerProvider.CreateLogger(nameof(ThreatProtectionWebMessageHandler));
        _tokenCryptoService = tokenCryptoService;
        _userAccountService = userAccountService;
        _aggregator = aggregator;
        _telemetryService = telemetryService;
    }

    private readonly IEventAggregator _aggregator;
    private readonly WebProtectionService _webProtectionService;
    private readonly UserAccountService _userAccountService;
    private readonly TokenCryptoService _tokenCryptoService;
    private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// The string enum converter lets threatKind arrive as an ObjectKind member name as well as a
    /// number.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    #endregion

    /// <summary>
    /// ShowFailureMessage checks this access level before it shows any error notice.
    /// </summary>
    public override ProductAccess ProductAccess => ProductAccess.WebProtection;

    #region Private Methods

    /// <summary>
    /// Deserialize the payload object to required type.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    protected override IWebPayload DeserializePayload(JsonElement data)
    {
        // The JSON property names come from the attributes on Payload, and the Url property is
        // never read from the message.
        return data.DeserializeOrDefault<Payload>(_jsonSerializerOptions);
    }

    protected override async Task<bool> DecryptPayloadAsync(IWebPayload webPayload)
    {
        if (webPayload is Payload payload)
        {
            // Both encrypted fields are decrypted. ReportId is overwritten in place, so after this
            // call it holds the plaintext and not the value that came in the JSON.
            payload.Url = await _tokenCryptoService.DecryptAsync(payload.SecuredUrl);
            payload.ReportId = await _tokenCryptoService.DecryptAsync(payload.ReportId);
            // Only the URL decides the result. An empty decrypted ReportId is accepted and later
            // sends the handler down the URL-based allow-list path.
            return !string.IsNullOrEmpty(payload.Url);
        }
        // Any payload that is not a Payload fails decryption.
        return false;
    }

    /// <summary>
    /// Initiates the procedure to process a particular request.
    /// Once all the requirements are met, initiates the action.
    /// </summary>
    /// <param name="webPayload"></param>
    /// <returns></returns>
    protected override Task ProcessOperationAsync(IWebPayload webPayload)
    {
        if (webPayload is not Payload payload)
        {
            Logger.LogWarning("Invalid payload type");
            return Task.CompletedTask;
        }

        Logger.LogDebug("Processing the requested operation. Operation={operation}", payload.Operation);

        // The task returned below is already complete, and the allow-list work is not awaited, so
        // callers see the operation as finished before the item is actually added.
        switch (payload.Operation)
        {
            case AddToAllowList:
                HandleAddToAllowListRequest(payload);
                break;
            default:
                Logger.LogWarning("Unhandled operation requested. {operation}", payload.Operation);
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Displays the required error or message to the user.
    /// </summary>
    protected override void ShowFailureMessage()
    {
        // Users without web protection access get no error notice; the method only logs and
        // returns.
        if (!_userAccountService.HasAccess(ProductAccess))
        {
            Logger.LogInformation("Suppressing failure message as user does not have enough rights to access web protection");
            return;
        }
        _aggregator.GetEvent<NotificationEvent>().Publish(
            new NotificationMessage
            {
                Title = Assets.Strings.ErrorAddingAllowListTitle,
                Message = Assets.Strings.ErrorAddingAllowListMessage
            });
    }

    /// <summary>
    /// Adds the url/hash type of report to the allowed list.
    /// </summary>
    /// <param name="payload">Payload containing the hash url.</param>
    private void HandleAddToAllowListRequest(Payload payload)
    {
        Logger.LogDebug("Adding to allowed list.Type={type};", payload.ThreatKind);

        // Do not halt the execution on the thread
        _ = Task.Run(async () =>
        {
            // This body runs on the thread pool and is never awaited. Any exception therefore only
            // reaches the catch below, where it is logged, and the user gets no notification for
            // it.
            try
            {
                var url = DomainUtility.TrimProtocolFromUrl(payload.Url);
                var allowListSessionOnly = _webProtectionService.IsEnabled(ThreatProtectionSettingsType.IncognitoMode);
                var webSiteResult = false;
                // If incognito mode is on, or no report id was decrypted, the item is added by
                // threat kind and protocol-less URL; otherwise it is added by report id alone. For
                // example, an empty ReportId with incognito mode off still takes the URL path.
                if (string.IsNullOrEmpty(payload.ReportId) || allowListSessionOnly)
                {
                    webSiteResult = await _webProtectionService.AddToAllowList(payload.ThreatKind, url!);
                }
                else
                {
                    webSiteResult = await _webProtectionService.AddToAllowList(payload.ReportId);
                }

                if (webSiteResult)
                {
                    Logger.LogInformation("Successfully added to the allowed list.");

                    _telemetryService.RecordEvent("Url Protocol Message", new Dictionary<string, string>
                    {
                        { "module", "threat_protection" },
                        { "Action", AddToAllowList }
                    }, new Dictionary<string, object>
                    {
                        { "Type", $"{payload.ThreatKind}" },
                    });

                    // Clicking the tray balloon brings the main window to the front. It then
                    // publishes a navigation event that opens the Threat Protection Pro
                    // allowed-items tab, passing null as the third tuple element.
                    NotificationIcon.ShowImmediate(
                        Assets.Strings.ApplicationName,
                        Assets.Strings.AddedToAllowedList,
                        System.Windows.Forms.ToolTipIcon.Info,
                        () =>
                        {
                            WindowHelper.BringToForeground();
                            _aggregator.GetEvent<PubSubEvent<(ScreenType, ScreenTab, object?)>>().Publish((ScreenType.ThreatProtectionPro, ScreenTab.ThreatProtectionAllowedItems, null));
                        });
                }
                else
                {
                    Logger.LogWarning("Failed to add the url to the allowed list.");
                    // A false result from the service is reported through NotificationEvent, with
                    // a different message from the one ShowFailureMessage uses.
                    _aggregator.GetEvent<NotificationEvent>().Publish(new NotificationMessage { Title = Assets.Strings.ErrorAddingAllowListTitle, Message = Assets.Strings.FailedAddingAllowList });
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error while adding url to allow list.");
            }
        });
    }

    #endregion

    #region Payload

    /// <summary>
    /// Shape of an incoming web message. Only SecuredUrl, ThreatKind, Operation and ReportId are
    /// read from the JSON.
    /// </summary>
    private class Payload : IWebPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("securedUrl")]
        public string? SecuredUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("threatKind")]
        public ObjectKind ThreatKind { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("operation")]
        public string? Operation { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("reportId")]
        public string? ReportId { get; set; }

        /// <summary>
        /// JsonIgnore keeps Url out of deserialization, so its only source is the decrypted
        /// SecuredUrl.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? Url { get; set; }
    }

    #endregion
}
