/*
 * Describes a threat by source, timestamp, descriptors, object kind and ids. CanConvert returns a
 * bool for a Tpservices Detection, and Convert builds an IThreat from one.
 */
using System;
using MELVINIX.ThreatProtection.Model;
using Tpservices;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IThreat
    {
        string Source { get; }
        DateTime Timestamp { get; set; }
        ThreatDescriptor[] Threats { get; set; }
        ObjectKind ObjectKind { get; }
        string ReportId { get; }
        string UniqueId { get; }

        bool CanConvert(Detection detection);
        IThreat Convert(Detection detection);
    }
}
