/*
 * Null-tolerant Prism region queries. GetRegionOrDefault returns null when the manager, its region
 * collection or the named region is missing, and the other two methods build on it, so a missing
 * region yields false rather than throwing.
 */
using Prism.Regions;
using System;
using System.Linq;

namespace MELVINIX.Core.Common.Extensions;

public static class RegionExtensions
{
    public static bool HasActiveView(this IRegionManager regionManager, string regionName)
    {
        return regionManager.GetRegionOrDefault(regionName)?.ActiveViews?.Any() == true;
    }

    public static bool IsCurrentView(this IRegionManager regionManager, string regionName, string viewName)
    {
        // Only the first active view is checked, and its type name is compared ignoring case, so
        // "HomeView" matches "homeview".
        return regionManager
            .GetRegionOrDefault(regionName)?
            .ActiveViews?
            .FirstOrDefault()?
            .GetType()?
            .Name?
            .Equals(viewName, StringComparison.OrdinalIgnoreCase) == true;
    }

    public static IRegion GetRegionOrDefault(this IRegionManager regionManager, string regionName)
    {
        if (regionManager?.Regions?.ContainsRegionWithName(regionName) == true)
        {
            return regionManager.Regions[regionName];
        }

        return default;
    }
}
