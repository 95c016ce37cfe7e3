/*
 * Builds telemetry tags as string key/value pairs, plus object-valued error-log attributes, that
 * describe PQC key failures, PQC endpoint probe results, the current VPN connection settings and a
 * location's features. The two static PQC methods read breadcrumbs from Exception.Data along an
 * exception's InnerException chain through FindPqcData. They turn those values into a small set of
 * bucketed tags and put exact values into ErrorData. The instance methods read the current
 * settings and, when the Auto protocol is selected, use the SDK's active connection and a
 * remembered protocol held under a lock. On any exception they log it and return null rather than
 * a partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using MELVINIX.Core.Extensions;
using MELVINIX.Core.Helpers;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using Microsoft.Extensions.Logging;
using VpnSDK.Common.Enums;
using VpnSDK.DTO;
using VpnSDK.Enums;
using VpnSDK.Interfaces;

namespace MELVINIX.Core.Services.Telemetry;

public class TelemetryTagProvider
{
    private readonly AppSettingsManager _settingsManager;
    private readonly LocationService _locationService;
    private readonly ILogger _logger;
    /// <summary>
    /// Reported as the protocol when Auto is selected and there is neither an active SDK protocol
    /// nor a remembered one.
    /// </summary>
    private const NetworkConnectionType DefaultAutomaticProtocol = NetworkConnectionType.WireGuard;
    /// <summary>
    /// Guards _lastConnectedProtocol, which is read and written across separate calls to
    /// GetVpnConnectionTagProperties.
    /// </summary>
    private readonly object _protocolLock = new();
    private readonly ISDKInternal _sdk;
    private NetworkConnectionType? _lastConnectedProtocol;

    public TelemetryTagProvider(AppSettingsManager settingsManager, LocationService locationService, ILoggerProvider loggerProvider, ISDKInternal sdk)
    {
        // Settings, location and SDK services are required. The logger is created from the
        // provider under a fixed category name.
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        _locationService = locationService ?? throw new ArgumentNullException(nameof(locationService));
        _logger = loggerProvider.CreateLogger("TelemetryTagProvider");
        _sdk = sdk ?? throw new ArgumentNullException(nameof(sdk));
    }

    // Diagnostic breadcrumbs read off Exception.Data, key → tag name.
    private static readonly (string Key, string Tag)[] PqcFailureTags =
    [
        ("PqcEndpointProbeConnected", "pqc_probe_connected"),
        ("PqcEndpointProbeFailure", "pqc_probe_failure"),
        ("TunnelHandshakeDuringPqc", "pqc_tunnel_handshake"),
        ("ApiRequestDequeued", "pqc_api_request_dequeued"),
        ("AdapterMtus", "pqc_adapter_mtus"),
        ("ServerId", "server"),
        ("PqcDnsCount", "pqc_dns_count"),
    ];

    // Diagnostic breadcrumbs reported as exact values in the error-log attributes.
    private static readonly (string Key, string Field)[] PqcFailureExtras =
    [
        ("TunnelBytesReceivedDuringPqc", "pqc_tunnel_bytes_received"),
        ("TunnelBytesSentDuringPqc", "pqc_tunnel_bytes_sent"),
        ("SecondsSinceTunnelReceived", "pqc_seconds_since_tunnel_received"),
        ("ApiQueueWaitMs", "pqc_api_queue_wait_ms"),
    ];

    /// The tag properties for a PQC keys failure: cardinality-safe signature tags
    /// plus the structured breadcrumbs read off the exception chain, as
    /// (TelemetryTags properties, error-log attributes).
    public static (List<KeyValuePair<string, string>> Tags, List<KeyValuePair<string, object>> ErrorData)
        GetPqcFailureProperties(Exception? pqcFailure)
    {
        // Both lists are returned even for null input, so callers get empty lists, never null.
        var tags = new List<KeyValuePair<string, string>>();
        var errorData = new List<KeyValuePair<string, object>>();
        if (pqcFailure == null)
            return (tags, errorData);

        // Only a boxed long matches the numeric arms. A missing key or an int value gives
        // "unknown". For example, 5 falls to "03-10s", and -1 gives "unknown".
        var rxAge = FindPqcData(pqcFailure, "SecondsSinceTunnelReceived") switch
        {
            long s when s < 0 => "unknown",
            long s when s <= 2 => "00-02s",
            long s when s <= 10 => "03-10s",
            long => "11s+",
            _ => "unknown",
        };
        // pqc_rx_age is added on every non-null failure, unlike pqc_rx_bytes below.
        tags.Add(new KeyValuePair<string, string>("pqc_rx_age", rxAge));

        // For example, 1500 received bytes gives "201-2000". A missing, non-long or negative value
        // gives null, and the tag is left out.
        var rxBytes = FindPqcData(pqcFailure, "TunnelBytesReceivedDuringPqc") switch
        {
            long b when b < 0 => null,
            long b when b <= 200 => "0-200",
            long b when b <= 2000 => "201-2000",
            long => "2001+",
            _ => null,
        };
        if (rxBytes != null)
            tags.Add(new KeyValuePair<string, string>("pqc_rx_bytes", rxBytes));

        // Outermost exception first
        var chain = new List<Exception>();
        // Index 0 is pqcFailure itself and the last entry is the innermost exception.
        // ClassifyPqcError and the message extraction both rely on this order.
        for (var e = pqcFailure; e != null; e = e.InnerException)
            chain.Add(e);
        tags.Add(new KeyValuePair<string, string>("pqc_error", ClassifyPqcError(chain, pqcFailure)));
        // A missing or non-string PqcRequest breadcrumb is tagged "other".
        tags.Add(new KeyValuePair<string, string>("pqc_request",
            FindPqcData(pqcFailure, "PqcRequest") as string ?? "other"));
        // Only a boxed bool matches. Any other value, or none, gives "unknown".
        var viaTunnel = FindPqcData(pqcFailure, "PqcViaTunnel") switch
        {
            true => "yes",
            false => "no",
            _ => "unknown",
        };
        tags.Add(new KeyValuePair<string, string>("pqc_via_tunnel", viaTunnel));

        // First line of the innermost exception message
        var message = chain[^1].Message?.Split('\n')[0].TrimEnd('\r');
        // Splitting on '\n' and trimming '\r' handles both line endings, so "Timed out\r\nat ..."
        // becomes "Timed out". A null or empty first line adds no pqc_error_text.
        if (message != null && message.Length > 0)
            errorData.Add(new KeyValuePair<string, object>("pqc_error_text", message));

        // The diagnostic breadcrumbs: signature tags (low cardinality) plus exact
        // values in the error-log attributes.
        foreach (var (key, tag) in PqcFailureTags)
        {
            // Only bool, int and non-empty string values become tags. Any other type, such as a
            // long, is skipped. Ints use the invariant culture so the tag text does not vary with
            // the machine's locale.
            switch (FindPqcData(pqcFailure, key))
            {
                case bool b:
                    tags.Add(new KeyValuePair<string, string>(tag, b ? "true" : "false"));
                    break;
                case int i:
                    tags.Add(new KeyValuePair<string, string>(
                        tag, i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case string s when s.Length > 0:
                    tags.Add(new KeyValuePair<string, string>(tag, s));
                    break;
            }
        }

        foreach (var (key, field) in PqcFailureExtras)
        {
            // Any non-null value is kept with its original type, unlike the tag loop above.
            if (FindPqcData(pqcFailure, key) is { } value)
                errorData.Add(new KeyValuePair<string, object>(field, value));
        }

        return (tags, errorData);
    }

    /// Bucket a PQC failure from the reconstructed exception chain.
    private static string ClassifyPqcError(List<Exception> chain, Exception pqcFailure)
    {
        // Most specific first: a TimeoutException anywhere in the chain wins over any TLS failure.
        for (var i = 0; i < chain.Count; i++)
        {
            // The chain is scanned outermost first, and the first TimeoutException found decides
            // the result.
            if (chain[i] is not TimeoutException)
                continue;
            // "timeout:http" when the exception one level out is an OperationCanceledException.
            // For example, a TaskCanceledException wrapping a TimeoutException gives this.
            // "timeout:step" when the timeout itself wraps a cancellation, otherwise
            // "timeout:body".
            return i > 0 && chain[i - 1] is OperationCanceledException ? "timeout:http"
                : chain[i].InnerException is OperationCanceledException ? "timeout:step"
                : "timeout:body";
        }

        // An AuthenticationException anywhere in the chain, or an HttpRequestException flagged
        // SecureConnectionError, counts as TLS.
        if (chain.Exists(e => e is System.Security.Authentication.AuthenticationException
                           || (e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })))
        {
            // Takes the first AuthenticationException whose message has "certificate chain: "
            // followed by a word. For example, "...certificate chain: UntrustedRoot" gives
            // "tls:UntrustedRoot". If only the HttpRequestException matched, the result is
            // "tls:other".
            var alert = chain.OfType<System.Security.Authentication.AuthenticationException>()
                             .Select(e => Regex.Match(e.Message, @"certificate chain: (\w+)"))
                             .FirstOrDefault(m => m.Success);
            return alert == null ? "tls:other" : $"tls:{alert.Groups[1].Value}";
        }

        // Only a boxed int status matches, for example 503 gives "http:503". This is checked
        // before socket errors.
        if (FindPqcData(pqcFailure, "ApiHttpStatus") is int statusCode)
            return $"http:{statusCode}";

        // LastOrDefault picks the innermost SocketException. Resolver error codes are tagged
        // "dns:", for example "dns:HostNotFound", and the rest "socket:", for example
        // "socket:ConnectionRefused".
        if (chain.OfType<System.Net.Sockets.SocketException>().LastOrDefault() is { } socketError)
        {
            var dns = socketError.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound
                                                  or System.Net.Sockets.SocketError.TryAgain
                                                  or System.Net.Sockets.SocketError.NoRecovery
                                                  or System.Net.Sockets.SocketError.NoData;
            return $"{(dns ? "dns" : "socket")}:{socketError.SocketErrorCode}";
        }

        // Any CryptographicException, or any exception type whose namespace begins with
        // Org.BouncyCastle (ordinal comparison), is classed as "crypto".
        if (chain.Exists(e => e is System.Security.Cryptography.CryptographicException
                           || (e.GetType().Namespace is {} ns && ns.StartsWith("Org.BouncyCastle", StringComparison.Ordinal))))
        {
            return "crypto";
        }

        // Uses the innermost Win32Exception's numeric native code.
        if (chain.OfType<System.ComponentModel.Win32Exception>().LastOrDefault() is { } winError)
            return $"native:{winError.NativeErrorCode}";
        // The chain is never empty here because the caller passes a non-null failure. The fallback
        // names the innermost exception type, for example "other:IOException".
        return chain.Exists(e => e is OperationCanceledException)
            ? "cancel"
            : "other:" + chain[^1].GetType().Name;
    }

    /// <summary>First Exception.Data[key] found walking the InnerException chain (outermost first).</summary>
    private static object? FindPqcData(Exception pqcFailure, string key)
    {
        // When the key is present at several levels, the outermost exception's value wins.
        for (var e = pqcFailure; e != null; e = e.InnerException)
        {
            // A key stored with a null value stops the walk and also returns null, the same as a
            // missing key.
            if (e.Data.Contains(key))
                return e.Data[key];
        }

        return null;
    }

    /// <summary>Tag properties for a PQC endpoint probe result.</summary>
    public static (List<KeyValuePair<string, string>> Tags, List<KeyValuePair<string, object>> ErrorData)
        GetPqcEndpointProbeProperties(PqcEndpointProbeResult? probe)
    {
        var tags = new List<KeyValuePair<string, string>>();
        var errorData = new List<KeyValuePair<string, object>>();
        // A null probe yields two empty lists.
        if (probe == null)
            return (tags, errorData);

        // Connected is derived only from Failure being null, and the failure text itself is added
        // as a tag.
        tags.Add(new KeyValuePair<string, string>("pqc_probe_connected", probe.Failure == null ? "true" : "false"));
        if (probe.Failure != null)
            tags.Add(new KeyValuePair<string, string>("pqc_probe_failure", probe.Failure));
        // The in-range tag appears only when the probe recorded a value.
        if (probe.ResolvedInExpectedRange is { } inRange)
            tags.Add(new KeyValuePair<string, string>("pqc_probe_in_range", inRange ? "true" : "false"));

        // Attempts and total time are always recorded. DNS time is recorded only when present.
        // These exact numbers go to ErrorData, like the breadcrumbs above.
        errorData.Add(new KeyValuePair<string, object>("pqc_probe_attempts", probe.Attempts));
        if (probe.DnsMs is { } dnsMs)
            errorData.Add(new KeyValuePair<string, object>("pqc_probe_dns_ms", dnsMs));
        errorData.Add(new KeyValuePair<string, object>("pqc_probe_total_ms", probe.TotalMs));
        return (tags, errorData);
    }

    public List<KeyValuePair<string, string>>? GetVpnConnectionTagProperties(ConnectionStatus status = ConnectionStatus.Connected)
    {
        try
        {
            if (_settingsManager == null)
            {
                _logger.LogInformation("Details could not be recorded because the SettingsManager instance is null.");
                return null;
            }

            var vpnSettings = _settingsManager.Settings.Vpn;
            var networkSettings = _settingsManager.Settings.Network;
            var splitTunnelingSettings = _settingsManager.Settings.SplitTunneling;
            var protocol = vpnSettings.ConnectionProtocol;

            // Auto is recorded as a flag, while the tag below reports the protocol actually
            // resolved.
            var isAutomaticProtocolSelected = protocol == NetworkConnectionType.Auto;

            if (isAutomaticProtocolSelected)
            {
                lock (_protocolLock)
                {
                    // A protocol reported by the SDK's active connection is remembered so later
                    // calls without an active connection can still report it.
                    if (_sdk.ActiveConnectionInformation?.Protocol is { } active)
                    {
                        _lastConnectedProtocol = active;
                    }
                    else if (status == ConnectionStatus.Disconnected)
                    {
                        // On a disconnect with no active connection, the remembered protocol is
                        // dropped, so the default is reported.
                        _lastConnectedProtocol = null;
                    }

                    // Resolution order: active SDK protocol, then the remembered one, then
                    // WireGuard.
                    protocol = _lastConnectedProtocol ?? DefaultAutomaticProtocol;

                    // After a Connected or Disconnected report, the memory is cleared, so a
                    // remembered protocol carries only across calls with other statuses. For
                    // example, a Connecting call while the SDK reports OpenVpn, followed by
                    // another status with no active connection, still reports OpenVpn.
                    if (status is ConnectionStatus.Connected or ConnectionStatus.Disconnected)
                        _lastConnectedProtocol = null;
                }
            }

            var details = new List<KeyValuePair<string, string>>
            {
                new("protocol", protocol.ToString()),
                new("is_auto_protocol_selected", isAutomaticProtocolSelected.ToString().ToLowerInvariant()),
            };

            // Booleans are written as On/Off. Other values are interpolated, so a null
            // split-tunnel collection produces an empty count string rather than "0".
            var connectionSettingsDetails = new List<KeyValuePair<string, string>>
            {
                new("error_context", "vpn_connection"),
                new("routing_mode", $"{vpnSettings?.SelectedRoutingMode}"),
                new("kill_switch", $"{networkSettings.KillSwitch}"),
                new("block_lan_when_connected", networkSettings.BlockNetworkInterfaces ? "On" : "Off"),
                new("dns_leak_protection", networkSettings.DNSLeakProtection ? "On" : "Off"),
                new("ipv6_leak_protection", networkSettings.IPv6LeakProtection ? "On" : "Off"),
                new("auto_reconnect", networkSettings.AutoReconnect ? "On" : "Off"),
                new("auto_connect_on_untrusted", networkSettings.AutoConnectOnUntrusted ? "On" : "Off"),
                new("auto_connect_on_app_launch", networkSettings.ConnectOnCyviNorStartup ? "On" : "Off"),
                new("trust_ethernet", networkSettings.TrustEthernetNetworks ? "On" : "Off"),
                new("trust_cellular", networkSettings.TrustCellularNetworks ? "On" : "Off"),
                new("split_tunnel_enabled", splitTunnelingSettings.IsEnabled? "On" : "Off"),
                new("threat_protection_enabled", networkSettings.ThreatProtection ? "On" : "Off"),
                new("split_tunnel_apps", $"{splitTunnelingSettings?.ApplicationCache?.Count()}"),
                new("split_tunnel_domains", $"{splitTunnelingSettings?.Domains?.Count()}"),
                new("start_app_on_windows_start", $"{_settingsManager.Settings.StartAppOnWindowsStartup}"),
                new("app_hidden_on_windows_start", $"{_settingsManager.Settings.StartAppHiddenOnWindowsStartup}"),
                new("notify_on_connected", $"{_settingsManager.Settings.OnConnectedNotification}"),
                new("notify_on_manual_disconnect", $"{_settingsManager.Settings.OnTerminatedNotification}"),
                new("notify_on_unexpected_disconnect", $"{_settingsManager.Settings.OnUnexpectedDisconnectionNotification}"),
                new("notify_on_changing_location", $"{_settingsManager.Settings.OnChangingLocationNotification}"),
                new("is_beta_enabled", _settingsManager.Settings.BetaOptIn ? "On" : "Off"),
                new("notify_on_min_with_securebrowser", $"{_settingsManager.Settings.OnMinimizeWithActiveSecureBrowserNotification}"),
            };

            details.AddRange(connectionSettingsDetails);

            // Double hop is reported as "Exit via Entry", and the single-location tags below are
            // skipped.
            if (_settingsManager.Settings.Vpn.SelectedRoutingMode == VpnRoutingMode.DoubleHop)
            {
                details.Add(new ("doublehop_location",
                    $"{_settingsManager.Settings.Vpn.DoubleHop.Exit} via {_settingsManager.Settings.Vpn.DoubleHop.Entry}"));
            }
            else
            {
                // A chosen location adds a combined string plus separate country, city and server
                // tags, each only when non-empty.
                if (!vpnSettings!.IsOptimalLocation)
                {
                    details.Add(new KeyValuePair<string, string>("vpn_location",
                        $"{vpnSettings.SelectedCountry} {vpnSettings.SelectedCity} {vpnSettings.SelectedServer}"));

                    if (!string.IsNullOrEmpty(vpnSettings.SelectedCountry))
                    {
                        details.Add(new KeyValuePair<string, string>("connected_country", vpnSettings.SelectedCountry));
                    }

                    if (!string.IsNullOrEmpty(vpnSettings.SelectedCity))
                    {
                        details.Add(new KeyValuePair<string, string>("connected_city", vpnSettings.SelectedCity));
                    }

                    if (!string.IsNullOrEmpty(vpnSettings.SelectedServer))
                    {
                        details.Add(new KeyValuePair<string, string>("connected_server", vpnSettings.SelectedServer));
                    }

                    details.Add(new KeyValuePair<string, string>("dedicated_ip", vpnSettings.IsDedicatedIp ? "Yes" : "No"));
                }
                else
                {
                    details.Add(new KeyValuePair<string, string>("vpn_location", "optimal_location"));
                }
            }

            // This checks the configured protocol, not the resolved one, so Auto never adds
            // OpenVPN tags. The port is reported as "Automatic" when DCO or Scramble is on.
            if (vpnSettings?.ConnectionProtocol == NetworkConnectionType.OpenVpn)
            {
                details.Add(new KeyValuePair<string, string>("openvpn_port",
                    vpnSettings.DCO || vpnSettings.Scramble ? "Automatic" : $"{vpnSettings.Port}"));
                details.Add(new KeyValuePair<string, string>("openvpn_protocol",
                    $"{vpnSettings.OpenVpnProtocol}"));
                details.Add(new KeyValuePair<string, string>("openvpn_scramble",
                    $"{(vpnSettings.Scramble ? "On" : "Off")}"));
                details.Add(new KeyValuePair<string, string>("openvpn_dco",
                    $"{(vpnSettings.DCO ? "On" : "Off")}"));
            }

            // ip_version is added only when the current location has an IP address.
            if (_locationService?.CurrentLocation?.IPAddress != null)
                details.Add(new KeyValuePair<string, string>("ip_version",
                    IPAddressHelper.GetIPVersion(_locationService?.CurrentLocation.IPAddress)));

            return details;
        }
        catch (Exception ex)
        {
            // Any failure while reading settings discards the partly built list and returns null.
            _logger.LogError(ex, "An error occurred while generating VPN connection tag properties.");
            return null;
        }
    }

    public List<KeyValuePair<string, string>>? GetLocationFeaturesTagProperties(ILocationComponent location)
    {
        var details = new List<KeyValuePair<string, string>>();
        try
        {
            // Only servers and cities carry features. IServer is tested first, so an object
            // implementing both uses its server features, and any other component reports None.
            var serverFeature = location switch
            {
                IServer server => server.Features,
                ICity city => city.Features,
                _ => ServerFeature.None
            };

            var features = serverFeature.GetFeatureResources();

            foreach (var feature in features)
            {
                // Each feature entry becomes a "feature_<Key>" tag with the value "true".
                details.Add(new KeyValuePair<string, string>($"feature_{feature.Key}", "true"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while generating VPN location features tag properties.");
            // Entries already added are discarded and null is returned.
            return null;
        }

        return details;
    }
}
