/*
 * Holds the latest state the tray icon reflects: connection status, threat protection access and
 * setting, account status, whether the internet is killed, and current location. Writes go through
 * two Update overloads that share one lock, while reading the properties takes no lock.
 */
using CyviNor.Enums;
using VpnSDK.DTO;
using CyviNor.Utils;
using VpnSDK.Enums;

namespace MELVINIX.Core.Model;

public class TrayIconContext
{
    private readonly object _stateLock = new object();

    public ConnectionStatus CurrentConnectionStatus { get; private set; }
    public bool HasThreatProtectionAccess { get; private set; }
    public ThreatProtectionSettingsType CurrentThreatProtectionSetting { get; private set; }
    public AccountStatus? CurrentAccountStatus { get; private set; }
    public bool IsInternetKilled { get; private set; }

    public NetworkGeolocation CurrentLocation { get; set; }
    /// <summary>
    /// Each argument left null keeps its current value, so callers can change any subset of the
    /// state in one locked step.
    /// </summary>
    public void Update(
        ThreatProtectionSettingsType? currentProtection = null,
        AccountStatus? accountStatus = null,
        bool? internetKilled = null,
        ConnectionStatus? currentConnectionStatus = null,
        bool? threatProtectionAccess = null)
    {
        lock (_stateLock)
        {
            if (currentProtection.HasValue) CurrentThreatProtectionSetting = currentProtection.Value;
            // The account status stays nullable and remains null until a call supplies one.
            if (accountStatus.HasValue) CurrentAccountStatus = accountStatus;
            if (internetKilled.HasValue) IsInternetKilled = internetKilled.Value;
            if (currentConnectionStatus.HasValue) CurrentConnectionStatus = currentConnectionStatus.Value;
            if (threatProtectionAccess.HasValue) HasThreatProtectionAccess = threatProtectionAccess.Value;
        }
    }

    public void Update(OperationStatus operationStatus, NetworkGeolocation location)
    {
        lock (_stateLock)
        {
            // Running clears the location while a lookup is in progress, Success stores the new
            // one, and any other status keeps the previous location.
            CurrentLocation = operationStatus switch
            {
                OperationStatus.Running => null,
                OperationStatus.Success => location,
                _ => CurrentLocation
            };
        }
    }
}
