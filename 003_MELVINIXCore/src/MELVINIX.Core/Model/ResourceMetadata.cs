/*
 * Pairs a style looked up by icon key with a title resource key; IconStyle has no setter, so it
 * stays null when the parameterless constructor is used.
 */
using UILib.Utils;
using System.Windows;

namespace MELVINIX.Core.Model;

public class ResourceMetadata
{
    public ResourceMetadata()
    {
    }

    public ResourceMetadata(string iconKey, string titleKey)
    {
        IconStyle = ResourceHelper.GetStyle(iconKey);
        TitleKey = titleKey;
    }

    public Style IconStyle { get; }

    public string TitleKey { get; set; }
}
