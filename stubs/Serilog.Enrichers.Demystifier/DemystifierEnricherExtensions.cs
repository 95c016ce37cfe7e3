// Stand-in for Serilog.Enrichers.Demystifier's Enrich.WithDemystifiedStackTraces: each event's exception gets Ben.Demystifier's readable stack trace.
using System;
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class DemystifierEnricherExtensions
    {
        public static LoggerConfiguration WithDemystifiedStackTraces(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            return enrichmentConfiguration.With(new DemystifiedStackTraceEnricher());
        }

        // LogEvent.Exception cannot be replaced, but Demystify() rewrites the exception's stack trace in place
        // (inner and aggregated exceptions too), so the sinks that render the exception afterwards show the demystified form.
        private sealed class DemystifiedStackTraceEnricher : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                logEvent.Exception?.Demystify();
            }
        }
    }
}
