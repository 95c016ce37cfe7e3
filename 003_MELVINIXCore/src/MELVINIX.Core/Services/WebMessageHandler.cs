/*
 * Listens on a named pipe for JSON web payloads and passes each payload's data to handlers chosen
 * by product access. The constructor indexes the injected handlers by their ProductAccess and
 * subscribes to the base server's MessageReceived event. The TryDeserializeJson override parses
 * with enum names accepted, and OnMessageReceived then walks the payload's Handlers list, awaiting
 * the matching handler for each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MELVINIX.Assets;
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Common.Models;
using MELVINIX.Core.Common.Interface;
using Microsoft.Extensions.Logging;

namespace MELVINIX.Core.Services;
public class WebMessageHandler : NamedPipeServer<WebPayload>
{
    private readonly ILogger _logger;
    private readonly static JsonSerializerOptions _jsonSerializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly IReadOnlyDictionary<ProductAccess, IWebMessageHandler> _webMessageHandlers;
    public WebMessageHandler(ILoggerProvider loggerProvider, IEnumerable<IWebMessageHandler> handlers) : base(pipeName: Strings.UrlProtocolPipeName, loggerProvider: loggerProvider)
    {
        ArgumentNullException.ThrowIfNull(loggerProvider, nameof(loggerProvider));
        _logger = loggerProvider.CreateLogger(nameof(WebMessageHandler));
        // Two handlers with the same ProductAccess make ToDictionary throw, so each access value
        // can be registered only once.
        _webMessageHandlers = handlers.ToDictionary(key => key.ProductAccess);
        MessageReceived += OnMessageReceived;
    }

    protected override WebPayload? TryDeserializeJson(string messageText) => JsonHelper.TryDeserializeJson<WebPayload>(messageText, _jsonSerializerOptions);

    /// <summary>
    /// This is an async void event handler, so the catch below keeps its exceptions from escaping
    /// to the caller.
    /// </summary>
    private async void OnMessageReceived(object? sender, WebPayload payload)
    {
        try
        {
            if (payload is null)
            {
                _logger.LogError("Invalid web message. {message}", payload);
                return;
            }
            _logger.LogInformation("Successfully deserialized message from source '{Source}' to target '{Target}' with data '{data}'.", payload.Source, payload.Target, payload.Data);
            foreach (var item in payload.Handlers)
            {
                if (_webMessageHandlers.TryGetValue(item, out var handler))
                {
                    // Handlers are awaited one at a time; if one throws, the catch ends the loop
                    // and later entries are skipped.
                    await handler.HandleAsync(payload.Data).ConfigureAwait(false);
                    continue;
                }
                // An entry with no registered handler is only logged, and the loop moves on to the
                // next entry.
                _logger.LogError("No handlers registered for the type {type}", item);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while processing received message. Message content: {MessageContent}", payload);
        }
    }
}
