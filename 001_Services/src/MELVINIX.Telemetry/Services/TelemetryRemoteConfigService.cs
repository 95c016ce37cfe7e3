using MELVINIX.Telemetry.Models;
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace MELVINIX.Telemetry.Services
{
    public static class TelemetryRemoteConfigService
    {
        public static SentryRemoteConfiguration? Fetch(string? configUrl, int timeoutSeconds)
        {
            if (string.IsNullOrEmpty(configUrl))
                return null;

            try
            {
                // As we are in very early phase of implementing remote config we are using very simple
                // HttpWebRequest; once we have to support stuffs like proxy settings, dotnet Core I Would
                // be replacing this with some clean http call supporting all scenarios.
                var request = (HttpWebRequest)WebRequest.Create(configUrl);
                request.Method = "GET";
                request.Timeout = timeoutSeconds * 1000;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response == null || response.StatusCode != HttpStatusCode.OK)
                        return null;

                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                            return null;

                        using (var reader = new StreamReader(stream))
                        {
                            string json = reader.ReadToEnd();
                            return JsonSerializer.Deserialize<SentryRemoteConfiguration>(
                                json,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors (e.g., network unavailable, timeout, bad JSON)
                return null;
            }
        }

        /// <summary>
        /// Lightweight synchronous reader for an already-downloaded remote config file.
        /// Intended for pre-SDK call sites (e.g. CLI bootstrap) that need to evaluate
        /// block/override values before the telemetry client is initialized.
        /// Returns null if the file is missing, empty, or malformed.
        /// </summary>
        public static SentryRemoteConfiguration? TryLoadLocal(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            try
            {
                string json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<SentryRemoteConfiguration>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
