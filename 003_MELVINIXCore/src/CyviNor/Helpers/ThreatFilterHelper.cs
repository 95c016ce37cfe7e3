/*
 * Translates a threat filter into the ObjectKind values it covers, using a static table. None acts
 * as the union of every mapped filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviNor.Enums;
using Tpservices;

namespace CyviNor.Helpers;

public static class ThreatFilterHelper
{
    /// <summary>
    /// Each filter maps to the object kinds it shows. The arrays are shared, so callers get copies.
    /// </summary>
    private static readonly Dictionary<ThreatFilter, ObjectKind[]> WebProtectionKinds = new Dictionary<ThreatFilter, ObjectKind[]>
    {
        [ThreatFilter.AdsAndTrackers] = new[] { ObjectKind.Adware },
        [ThreatFilter.MaliciousDownloads] = new[] { ObjectKind.File, ObjectKind.FileSha256 },
        [ThreatFilter.NetworkAttacks] = new[] { ObjectKind.Network, ObjectKind.IpAddress },
        [ThreatFilter.Processes] = new[] { ObjectKind.Process },
        [ThreatFilter.MaliciousLinks] = new[]
        {
            ObjectKind.Url, ObjectKind.Web, ObjectKind.WebContent, ObjectKind.Http, ObjectKind.Https
        }
    };

    /// <summary>
    /// For filters that are in the table, this returns a fresh array from ToArray, so callers can
    /// change it without altering the table. Filters that are not in the table return null.
    /// </summary>
    public static ObjectKind[] ConvertToObjectKind(this ThreatFilter input)
    {
        // Special case: None represents all web protection filters combined
        if (input == ThreatFilter.None)
        {
            // With the current table this gives 1 + 2 + 2 + 1 + 5 = 11 kinds. Distinct keeps each
            // kind once if the filters ever overlap.
            return WebProtectionKinds.Values
                .SelectMany(kinds => kinds)
                .Distinct()
                .ToArray();
        }

        // Convert specific filter to ObjectKind array (doesn't corrupt shared settings)
        return WebProtectionKinds.TryGetValue(input, out var kinds) ? kinds.ToArray() : null;
    }
}
