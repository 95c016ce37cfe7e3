using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using MELVINIX.Telemetry.Models;
using MELVINIX.Telemetry.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace MELVINIX.Telemetry.Factory
{
    /// <summary>
    /// Creates and initializes the telemetry services, and shuts them down on dispose.
    /// </summary>
    public sealed class TelemetryServiceFactory : IDisposable
    {
        private static readonly Lazy<TelemetryServiceFactory> _instance = new Lazy<TelemetryServiceFactory>(() => new TelemetryServiceFactory());

        private readonly object _lock = new object();
        private readonly List<IInternalTelemetryService> _services = new List<IInternalTelemetryService>();

        private TelemetryServiceFactory()
        {
        }

        public static TelemetryServiceFactory Instance => _instance.Value;

        public ITelemetryService Create(TelemetryServiceType serviceType, TelemetryConfiguration configuration, ILoggerProvider loggerProvider = null)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            IInternalTelemetryService service;
            switch (serviceType)
            {
                case TelemetryServiceType.Sentry:
                    service = new SentryTelemetryService(configuration, loggerProvider);
                    break;
                default:
                    throw new NotSupportedException($"Telemetry service type {serviceType} is not supported.");
            }

            service.Initialize();

            lock (_lock)
            {
                _services.Add(service);
            }

            return service;
        }

        public void Dispose()
        {
            IInternalTelemetryService[] services;
            lock (_lock)
            {
                services = _services.ToArray();
                _services.Clear();
            }

            foreach (var service in services)
            {
                service.Shutdown();
            }
        }
    }
}
