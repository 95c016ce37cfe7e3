/*
 * Pairs a monitored app with the updates found for it.
 */
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Models;

public class AppUpdateContext
{
    public AppMonitorInfo? Source { get; set; }
    /// <summary>
    /// False for a null or empty array.
    /// </summary>
    public bool HasUpdate => AvailableUpdates is { Length: > 0 };
    public IUpdateInfo[]? AvailableUpdates { get; set;}
    public IUpdateInfo? LatestUpdate { get; set; }
    
}
