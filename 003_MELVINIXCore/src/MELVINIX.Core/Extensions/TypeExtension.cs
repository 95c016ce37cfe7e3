/*
 * XAML markup extension that always provides ServerFeature.Ram and ignores the service provider.
 */
using System.Windows.Markup;
using VpnSDK.Common.Enums;
using ServerFeature = VpnSDK.Common.Enums.ServerFeature;

namespace MELVINIX.Core.Extensions;

public class RamOnlyFeatureExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
        => ServerFeature.Ram;
}
