/*
 * Handles web messages that ask to open a link in the secure browser by overriding the base
 * handler's hooks. DeserializePayload turns the JSON into a Payload. DecryptPayloadAsync fills its
 * plain Url from the encrypted SecuredUrl. ProcessOperationAsync sends known operations to
 * HandleOpenInSecureBrowserRequest. That method brings the window forward, records telemetry and
 * publishes the URL with its source on the shared event aggregator. ShowFailureMessage shows an
 * error notification, but only to users entitled to the secure browser.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Common.Interface;
using MELVINIX.Core.Core;
using MELVINIX.Core.Services;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Events;
using System.Text.Json;
using System.Text.Json.Serialization;
using UILib.Utils;

namespace MELVINIX.Core.Modules.Browser.Services
{
    public class SecureBrowserWebMessageHandler : WebMessageHandlerBase
    {
        /// <summary>
        /// JSON shape of the incoming message. Only the three named properties are read from the
        /// wire, and the operation string chooses what ProcessOperationAsync does.
        /// </summary>
        private class Payload : IWebPayload
        {
            [JsonPropertyName("securedUrl")]
            public string SecuredUrl { get; set; }

            [JsonPropertyName("urlSource")]
            public string UrlSource { get; set; }

            [JsonPropertyName("operation")]
            public string Operation { get; set; }

            /// <summary>
            /// Never read from JSON, so it stays null until DecryptPayloadAsync stores the
            /// decrypted form of SecuredUrl here.
            /// </summary>
            [JsonIgnore]
            public string Url { get; set; }
        }

        /// <summary>
        /// Matched exactly and case-sensitively against Operation. It is also the Action value in
        /// the telemetry event.
        /// </summary>
        private const string OpenInSecureBrowser = "OpenSecureBrowser";

        private readonly IEventAggregator _aggregator;
        private readonly UserAccountService _userAccountService;
        private readonly TokenCryptoService _tokenCryptoService;
        private readonly ITelemetryService _telemetryService;

        public SecureBrowserWebMessageHandler(
            IEventAggregator aggregator,
            ILoggerProvider loggerProvider, 
            TokenCryptoService tokenCryptoService,
            UserAccountService userAccountService,
            ITelemetryService telemetryService) 
            : base(userAccountService)
        {
            UILib.Utils.Guard.Requires.NotNull(aggregator, nameof(aggregator));
            UILib.Utils.Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            UILib.Utils.Guard.Requires.NotNull(tokenCryptoService, nameof(tokenCryptoService));
            UILib.Utils.Guard.Requires.NotNull(userAccountService, nameof(userAccountService));
            UILib.Utils.Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _aggregator = aggregator;
            // Logger is assigned here rather than held in a field of this class, so the base
            // handler's logging goes through the same instance.
            Logger = loggerProvider.CreateLogger(nameof(SecureBrowserWebMessageHandler));
            _tokenCryptoService = tokenCryptoService;
            _userAccountService = userAccountService;
            _telemetryService = telemetryService;
        }

        /// <summary>
        /// The access level this handler stands for; ShowFailureMessage checks the user against it
        /// before showing any error.
        /// </summary>
        public override ProductAccess ProductAccess => ProductAccess.SecureBrowser;

        protected override IWebPayload DeserializePayload(JsonElement data)
        {
            return data.DeserializeOrDefault<Payload>();
        }

        protected override async Task<bool> DecryptPayloadAsync(IWebPayload payload)
        {
            // The URL is accepted only when decryption gives a non-empty string; a null or empty
            // result makes this return false.
            payload.Url = await _tokenCryptoService.DecryptAsync(payload.SecuredUrl);

            return !string.IsNullOrEmpty(payload.Url);
        }

        protected override Task ProcessOperationAsync(IWebPayload webPayload)
        {
            // Validate and cast the payload
            if (webPayload is not Payload typedPayload)
            {
                Logger.LogWarning("Invalid payload type");

                return Task.CompletedTask;
            }

            Logger.LogDebug("Processing the requested operation. Operation={operation}", typedPayload.Operation);
            // A null or unknown Operation falls to the default branch and is only logged. No
            // notification is raised for it.
            switch (typedPayload.Operation)
            {
                case OpenInSecureBrowser:
                    HandleOpenInSecureBrowserRequest(typedPayload);
                    break;

                default:
                    Logger.LogWarning("Invalid or unhandled operation requested. {operation}", typedPayload.Operation);
                    break;
            }

            return Task.CompletedTask;
        }

        protected override void ShowFailureMessage()
        {
            // Check if user has access to secure browser feature
            if (!_userAccountService.HasAccess(ProductAccess))
            {
                Logger.LogInformation("Suppressing failure message as user does not have enough rights to access secure browser");
                return;
            }

            // The failure notification reuses the same title as the non-viewable URL case but
            // carries a different message.
            _aggregator.GetEvent<NotificationEvent>().Publish(new NotificationMessage()
            {
                Title = Assets.Strings.ErrorOpeningSecureBrowserTitle,
                Message = Assets.Strings.ErrorOpeningSecureBrowserMessage
            });
        }

        private void HandleOpenInSecureBrowserRequest(Payload payload)
        {
            Logger.LogDebug("Processing the Open in SecureBrowser request.");

            // URLs that DomainUtility rejects get a user-facing notification and a warning, and
            // nothing is published.
            if (!DomainUtility.IsBrowserViewable(payload.Url))
            {
                _aggregator.GetEvent<NotificationEvent>().Publish(new NotificationMessage()
                {
                    Title = Assets.Strings.ErrorOpeningSecureBrowserTitle,
                    Message = Assets.Strings.CannotOpenSecureBrowser
                });

                Logger.LogWarning("Cannot open these type of url on secure browser.");
            }
            else
            {
                // Bringing the window forward is marshalled to the display thread because it
                // touches UI; the rest of this branch continues on the caller's thread.
                UIHelper.RunOnDisplayThread(() =>
                {
                    WindowHelper.BringToForeground();
                });

                _telemetryService.RecordEvent("Url Protocol Message", new Dictionary<string, string> { { "Action", OpenInSecureBrowser } }, null, TelemetryLevel.Metadata);
                // The (url, source) tuple is published on the same PubSubEvent<(string, string)>
                // channel that LinkCheckerResultViewModel uses with source "LinkChecker", so every
                // subscriber receives both kinds of request.
                Logger.LogDebug("Opening the url in secure browser...");

                //source could be AccountAlert or Login
                _aggregator.GetEvent<PubSubEvent<(string, string)>>().Publish((payload.Url, payload.UrlSource));
            }
        }
    }
}
