namespace CyviNor.Enums;

/// <summary>
/// Defines the possible types of virus scans that can be performed using the VPN anti-virus feature.
/// </summary>
public enum ScanTriggerType
{
    /// <summary>
    /// A manually triggered scan is initiated by the user at any time.
    /// </summary>
    Manual,

    /// <summary>
    /// A scheduled scan is automatically triggered at a regular, pre-set interval that you can define.
    /// </summary>
    Scheduled
}
