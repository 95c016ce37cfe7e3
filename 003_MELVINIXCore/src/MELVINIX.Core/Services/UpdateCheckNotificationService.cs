/*
 * Logs the outcome of an update check and publishes it on the event aggregator as
 * PubSubEvent<UpdateCheckOutcome>, so any subscriber of that event type receives it.
 */
using System;
using CyviNor.Enums;
using Microsoft.Extensions.Logging;
using Prism.Events;

namespace MELVINIX.Core.Services;

public class UpdateCheckNotificationService
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger _logger;

    public UpdateCheckNotificationService(
        IEventAggregator eventAggregator,
        ILoggerProvider loggerProvider)
    {
        _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        _logger = loggerProvider.CreateLogger(nameof(UpdateCheckNotificationService));
    }

    public void NotifyUpdateCheckCompleted(UpdateCheckOutcome outcome)
    {
        _logger.LogInformation("MELVINIX update check completed with outcome: {Outcome}", outcome);
        // Subscribers are matched by the payload type alone, so any
        // PubSubEvent<UpdateCheckOutcome> subscriber receives every outcome.
        _eventAggregator.GetEvent<PubSubEvent<UpdateCheckOutcome>>()
            .Publish(outcome);
    }
}
