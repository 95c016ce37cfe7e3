/*
 * Describes one monitored app: its name, a feed URL for each update channel, its products, and an
 * optional provider and state handler. The constructor rejects any null, empty or whitespace
 * argument before storing anything.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Updates.Interfaces;
using System;
using System.Collections.Generic;

namespace MELVINIX.Updates.Models;

public class AppMonitorInfo : BindableProperty
{
    public AppMonitorInfo(string appName, string alphaUrl, string betaUrl, string internalBetaUrl, string stableUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        ArgumentException.ThrowIfNullOrWhiteSpace(alphaUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(betaUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(internalBetaUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(stableUrl);

        Name = appName;
        ProductConfig = [];
        // Holds exactly four entries, one for each channel listed, so looking up any other
        // UpdateChannel value finds no key.
        UpdateChannelUrls = new Dictionary<UpdateChannel, string>
        {
            [UpdateChannel.Alpha] = alphaUrl,
            [UpdateChannel.Beta] = betaUrl,
            [UpdateChannel.InternalBeta] = internalBetaUrl,
            [UpdateChannel.Stable] = stableUrl
        };
    }

    public string Name { get; private set; }
    public List<ProductConfig> ProductConfig { get; private set; }
    public Dictionary<UpdateChannel, string> UpdateChannelUrls { get; private set; }
    public string? DisplayName { get; set; }
    public IUpdateProvider? Provider { get; set; }
    public IStateHandler? Handler { get; set; }
    /// <summary>
    /// The only property here routed through the inherited Get/Set; the rest are plain
    /// auto-properties.
    /// </summary>
    public bool IsEnabled { get => Get<bool>(nameof(IsEnabled)); set => Set(value, nameof(IsEnabled)); }
    public Version? InstalledVersion { get; set; }
}
