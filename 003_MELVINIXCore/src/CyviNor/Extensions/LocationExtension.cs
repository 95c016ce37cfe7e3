/*
 * Answers HasNode for any location by reading a non-public HasNode property through reflection.
 * The PropertyInfo is cached per runtime type in a static dictionary, and types without that
 * property fall back to an empty-Id test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VpnSDK.Interfaces;

namespace CyviNor.Extensions;

public static class LocationExtension
{
    /// <summary>
    /// This cache is keyed by concrete type. A null entry records that the type has no non-public
    /// HasNode property.
    /// </summary>
    private static Dictionary<Type, PropertyInfo> _propInfo = new Dictionary<Type, PropertyInfo>();

    ///<inheritdoc cref="ILocationComponent.HasNode"/>
    public static bool HasNode(this ILocationComponent location)
    {
        if (location == null)
        {
            return false;
        }

        var cachedResult = CheckCachedPropertyInfo(location);

        if (cachedResult.HasValue)
            return cachedResult.Value;

        // Only non-public instance properties are searched, so a public HasNode property is not
        // found and the type gets the null entry.
        var info = location.GetType().GetProperty("HasNode", BindingFlags.NonPublic | BindingFlags.Instance);

        _propInfo.Add(location.GetType(), info);
        // The lookup now hits the entry that was just stored, so it returns either the property
        // value or the Id fallback.
        if (CheckCachedPropertyInfo(location).HasValue)
        {
            return CheckCachedPropertyInfo(location).Value;
        }
        return false;
    }

    internal static bool? CheckCachedPropertyInfo(ILocationComponent location)
    {
        if (_propInfo.TryGetValue(location.GetType(), out var info))
        {
            // Without the property, the location counts as having a node when its Id is null or
            // empty.
            return info != null ? (bool)info.GetValue(location) : string.IsNullOrEmpty(location?.Id);
        }
        return null;
    }
}
