using System;
using System.Collections.Generic;
using System.Linq;
using CyviNor.Enums;
using Tpservices;

namespace CyviNor.Helpers;

public static class ThreatFilterHelper
{
    private static readonly Dictionary<ThreatFilter, ObjectKind[]> WebProtectionKinds = new Dictionary<ThreatFilter, ObjectKind[]>
    {
        [ThreatFilter.Ads] = new[] { ObjectKind.Ads },
        [ThreatFilter.Porn] = new[] { ObjectKind.Porn },
        [ThreatFilter.Violence] = new[] { ObjectKind.Violence },
        [ThreatFilter.MalwareDistribution] = new[] { ObjectKind.Malware },
        [ThreatFilter.Malware] = new[]
        {
            ObjectKind.Malware, ObjectKind.CustomerIdTheft, ObjectKind.Phishing, ObjectKind.Scam, ObjectKind.Trackers
        }
    };

    public static ObjectKind[] ConvertToObjectKind(ThreatFilter input)
    {
        // Special case: None represents all web protection filters combined
        if (input == ThreatFilter.None)
        {
            return WebProtectionKinds.Values
                .SelectMany(kinds => kinds)
                .Distinct()
                .ToArray();
        }

        // Convert specific filter to ObjectKind array (doesn't corrupt shared settings)
        return WebProtectionKinds.TryGetValue(input, out var kinds) ? kinds.ToArray() : null;
    }
}
