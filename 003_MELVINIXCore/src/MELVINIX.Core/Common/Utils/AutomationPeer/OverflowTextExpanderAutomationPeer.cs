/*
 * UI Automation peer that presents an OverflowTextExpander as a Text control under its own class
 * name. Its name falls back to the control's Text when the base peer gives none, and its
 * automation id prefers ExpanderTextAutomationId when that is set, otherwise the base id.
 */
using System.Windows.Automation.Peers;
using CyviNor.Controls;

namespace MELVINIX.Core.Common.Utils.AutomationPeer;

/// <summary>
/// Class to hook for Automation system.
/// </summary>
public class OverflowTextExpanderAutomationPeer : FrameworkElementAutomationPeer
{
    public OverflowTextExpanderAutomationPeer(OverflowTextExpander owner) : base(owner)
    {
    }

    protected override string GetClassNameCore()
    {
        return nameof(OverflowTextExpander);
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.Text;
    }

    protected override string GetNameCore()
    {
        var textAccessibilityElement = (OverflowTextExpander)Owner;
        var parentName = base.GetNameCore();

        // IsNullOrEmpty keeps a whitespace-only base name instead of falling back to Text.
        return string.IsNullOrEmpty(parentName) ? textAccessibilityElement.Text : parentName;
    }

    protected override string GetAutomationIdCore()
    {
        var expanderAccessibilityElement = (OverflowTextExpander)Owner;

        // Whitespace-only ids count as unset, so " " falls through to the base id.
        if(!string.IsNullOrWhiteSpace(expanderAccessibilityElement.ExpanderTextAutomationId))
        {
            return expanderAccessibilityElement.ExpanderTextAutomationId;
        }

        return base.GetAutomationIdCore();
    }
}
