/*
 * Picks the WPF template for a DeviceScanTag from its label key. A tag without a key is shown
 * literally, the folder-scan key uses the format template, and any other key is localized.
 */
using System.Windows;
using System.Windows.Controls;
using MELVINIX.Assets;

namespace MELVINIX.Core.Modules.ThreatProtection.Models;

public class DeviceScanTagTemplateSelector : DataTemplateSelector
{
    public DataTemplate? LiteralTemplate { get; set; }

    public DataTemplate? FolderScanFormatTemplate { get; set; }

    public DataTemplate? LocalizedTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not DeviceScanTag tag)
        {
            // Any item that is not a DeviceScanTag falls back to the base selector.
            return base.SelectTemplate(item, container);
        }

        // File tags from DeviceScanTag carry no key, so they end up here and show LabelText as is.
        if (string.IsNullOrEmpty(tag.LabelKey))
        {
            return LiteralTemplate;
        }

        return tag.LabelKey == nameof(Strings.FolderScan)
            ? FolderScanFormatTemplate
            : LocalizedTemplate;
    }
}
