/*
 * Bindable wrapper around a VPN server that maps its features to resource metadata and exposes
 * them as one comma-separated localized string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Extensions;
using CyviNor.Helpers;
using VpnSDK.Common.Enums;
using VpnSDK.Interfaces;

namespace MELVINIX.Core.Model;

public class VpnServer : BindableProperty
{
    public VpnServer(IServer server)
    {
        // A null server throws ArgumentNullException before the features are read.
        Server = server ?? throw new ArgumentNullException(nameof(server));

        FeaturesList = server.Features.GetFeatureResources();
    }

    public ILocationComponent Server { get; }

    public Dictionary<ServerFeature, ResourceMetadata> FeaturesList { get; set; }

    /// <summary>
    /// Each feature shows its localized title, or its enum name when the lookup returns null; a
    /// null FeaturesList yields an empty string, and two features yield "A, B".
    /// </summary>
    public string Features =>
        string.Join(", ", FeaturesList?.Select(feature =>
            LocalizationHelper.Get(feature.Value?.TitleKey) ??
                                                         feature.Key.ToString()) ??
                   Enumerable.Empty<string>());
}
