/*
 * Wraps a VPN location for double-hop selection and tracks whether it is picked as entry or exit.
 * Both selection setters are ignored unless IsFilterable is true, which the constructor sets, so
 * only filterable items can be marked.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Assets;
using VpnSDK.Interfaces;

namespace MELVINIX.Core.Model;

internal class DoubleHopLocation : BindableProperty
{
    public DoubleHopLocation(ILocationComponent location)
    {
        IsFilterable = true;
        Location = location;
    }

    public ILocationComponent Location
    {
        get => Get(defaultValue: (ILocationComponent) null);
        set => Set(value);
    }

    public bool IsEntrySelected
    {
        get => Get(defaultValue: false);
        set
        {
            if (IsFilterable)
            {
                Set(value);
            }
        }
    }

    public bool IsExitSelected
    {
        get => Get(defaultValue: false);
        set
        {
            if (IsFilterable)
            {
                Set(value);
            }
        }
    }

    /// <summary>
    /// A null location gives the localized "not set" text; a location missing city or country gives
    /// an empty string; otherwise the result reads "City, Country".
    /// </summary>
    public string DisplayName => Location is null
        ? Strings.LocationNotSet
        : (!string.IsNullOrWhiteSpace(Location?.CityName) && !string.IsNullOrWhiteSpace(Location?.CountryName)
            ? $"{Location.CityName}, {Location.CountryName}"
            : string.Empty);

    public bool IsFilterable
    {
        get => Get(defaultValue: false);
        set => Set(value);
    }

    /// <summary>
    /// DisplayName is computed, so a change to the wrapped location's names is only shown once this
    /// raises its change notification.
    /// </summary>
    public void InvalidateProperties()
    {
        RaisePropertyChanged(nameof(DisplayName));
    }

    public override string ToString() => DisplayName ?? base.ToString();

    /// <summary>
    /// The initializer turns IsFilterable off after the constructor set it on, so attempts to
    /// select this shared instance as entry or exit have no effect.
    /// </summary>
    public static DoubleHopLocation Unset { get; } =
        new DoubleHopLocation(null)
        {
            IsFilterable = false,
        };
}
