/*
 * Extends UI Automation elements with searches by automation id or control type, plus item
 * selection. FindChildElementByIdAsync hands a descendant search to Wait.ForAsync with a
 * one-second interval and up to 15 attempts, and HasElementAsync reduces its result to a bool. The
 * other methods each make a single synchronous search with no retry.
 */
using System.Windows.Automation;
using UILib.Utils;

namespace MELVINIX.Core.Extensions;

internal static class AutomationElementExtensions
{
    /// <summary>
    /// Seconds between searches, turned into a TimeSpan below; with 15 attempts the search budget
    /// is about 15 seconds.
    /// </summary>
    public const int ScanInterval = 1; // 1s;
    public const int UIElementLoadMaxAttempts = 15;

    public static async Task<bool> HasElementAsync(this AutomationElement element, string childElementId)
    {
        var childElement = await element.FindChildElementByIdAsync(childElementId);
        return childElement != null;
    }

    public static async Task<AutomationElement?> FindChildElementByIdAsync(this AutomationElement element, string childElementId)
    {
        ArgumentNullException.ThrowIfNull(element);

        AutomationElement? childElement = null;
        // childElement holds the result of the latest search, so it is returned non-null only if
        // one of the searches matched; FindFirst gives null when nothing matches.
        await Wait.ForAsync(() =>
        {
            childElement = element.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, childElementId));
            return Task.FromResult(childElement != null);
        }, TimeSpan.FromSeconds(ScanInterval), UIElementLoadMaxAttempts);

        return childElement;
    }

    public static void SelectItem(this AutomationElement element, string itemId)
    {
        ArgumentNullException.ThrowIfNull(element);

        // One search with no waiting; the item is selected only if it exposes
        // SelectionItemPattern, otherwise the call does nothing.
        var itemElement = element.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, itemId));
        if (itemElement.TryGetSelectionItemPattern(out var selectionItemPattern))
            selectionItemPattern?.Select();
    }

    public static List<AutomationElement> GetAllTabControls(this AutomationElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        var tabList = new List<AutomationElement>();
        var tabs = element.GetElementCollection(ControlType.Tab, TreeScope.Descendants);
        foreach (AutomationElement currentTab in tabs)
            tabList.Add(currentTab);

        return tabList;
    }

    public static List<AutomationElement> GetTabItems(this AutomationElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Unlike GetAllTabControls, only direct children are searched, so tab items nested deeper
        // under element are not returned.
        var tabs = element.GetElementCollection(ControlType.TabItem, TreeScope.Children);
        var tabItemsList = tabs.Cast<AutomationElement>().ToList();

        return tabItemsList;
    }

    public static AutomationElementCollection GetElementCollection(this AutomationElement element, ControlType controlType, TreeScope treeScope)
    {
        ArgumentNullException.ThrowIfNull(element);

        return element.FindAll(treeScope, new PropertyCondition(AutomationElement.ControlTypeProperty, controlType));
    }
}
