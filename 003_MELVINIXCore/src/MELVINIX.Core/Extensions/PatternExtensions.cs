/*
 * Wraps TryGetCurrentPattern from UI Automation in a generic helper that casts the found pattern
 * object to the requested type and reports success. Two shorthands cover the ItemContainer and
 * SelectionItem patterns.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Automation;

namespace MELVINIX.Core.Extensions;

internal static class PatternExtensions
{
    /// <summary>
    /// The success flag is dropped; the out value is null when the element does not support the
    /// pattern.
    /// </summary>
    public static void TryGetItemContainerPattern(this AutomationElement element, out ItemContainerPattern itemContainerPattern)
        => element.TryGetPattern(ItemContainerPattern.Pattern, out itemContainerPattern);

    public static bool TryGetSelectionItemPattern(this AutomationElement element, out SelectionItemPattern selectionItemPattern)
        => element.TryGetPattern(SelectionItemPattern.Pattern, out selectionItemPattern);

    internal static bool TryGetPattern<T>(this AutomationElement element, AutomationPattern pattern, [NotNullWhen(true)] out T result) where T : class
    {
        ArgumentNullException.ThrowIfNull(element);

        object patternObject;
        // A null pattern returns false with a null result instead of throwing.
        if (pattern != null && element.TryGetCurrentPattern(pattern, out patternObject))
        {
            // A direct cast, so a T that does not match the pattern's class throws
            // InvalidCastException.
            result = (T) patternObject;
            return true;
        }

        result = null;
        return false;
    }
}
