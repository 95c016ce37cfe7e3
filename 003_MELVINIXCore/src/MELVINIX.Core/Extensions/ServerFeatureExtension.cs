/*
 * Looks up icon and text resource keys for the flags set in a ServerFeature value. Only Ram has an
 * entry, so the result holds at most that one feature.
 */
using MELVINIX.Core.Model;
using VpnSDK.Common.Enums;
using ServerFeature = VpnSDK.Common.Enums.ServerFeature;

namespace MELVINIX.Core.Extensions;

internal static class ServerFeatureExtension
{
    private static readonly Dictionary<ServerFeature, ResourceMetadata> FeatureMetadata = new()
    {
        { ServerFeature.Ram, new ResourceMetadata("RAMIcon", "RamOnlyServer") },
    };

    internal static Dictionary<ServerFeature, ResourceMetadata> GetFeatureResources(this ServerFeature features)
    {
        if (FeatureMetadata == null)
            throw new InvalidOperationException($"{nameof(FeatureMetadata)} has not been initialised.");

        // None is skipped because HasFlag with a zero flag returns true for every value.
        return FeatureMetadata
            .Where(kvp => kvp.Key != ServerFeature.None && features.HasFlag(kvp.Key))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
}
