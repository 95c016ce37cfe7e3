/*
 * Holds an app's update state for binding: the current product, the installed and available
 * versions, and flags for an available update, an error, an update in progress and enablement.
 * Each property except Name is read and written through the inherited Get/Set, keyed by its own
 * name.
 */
using MELVINIX.Common.Bindings;
using System;

namespace MELVINIX.Updates.Model;

public class AppUpdateStatus : BindableProperty
{
    public AppUpdateStatus(string appName)
    {
        Name = appName;
    }

    /// <summary>
    /// Fixed by the constructor and, unlike the other properties, stored without going through
    /// Get/Set.
    /// </summary>
    public string Name { get; private set; }

    public string? DisplayName
    {
        get => Get<string>(nameof(DisplayName));
        set => Set(value, nameof(DisplayName));
    }

    public string? CurrentProduct
    {
        get => Get<string>(nameof(CurrentProduct));
        set => Set(value, nameof(CurrentProduct));
    }

    public Version? InstalledVersion
    {
        get => Get<Version>(nameof(InstalledVersion));
        set => Set(value, nameof(InstalledVersion));
    }

    public string? AvailableVersion
    {
        get => Get<string>(nameof(AvailableVersion));
        set => Set(value, nameof(AvailableVersion));
    }

    public bool IsUpdateAvailable
    {
        get => Get<bool>(nameof(IsUpdateAvailable));
        set => Set(value, nameof(IsUpdateAvailable));
    }

    public bool HasError
    {
        get => Get<bool>(nameof(HasError));
        set => Set(value, nameof(HasError));
    }

    public bool UpdateInProgress
    {
        get => Get<bool>(nameof(UpdateInProgress));
        set => Set(value, nameof(UpdateInProgress));
    }

    public bool IsEnabled
    {
        get => Get<bool>(nameof(IsEnabled));
        set => Set(value, nameof(IsEnabled));
    }
}
