/*
 * Pairs a source string with its ObjectKind; both stay settable.
 */
using Tpservices;

namespace MELVINIX.ThreatProtection.Model;

public class ExclusionItem(string source, ObjectKind type)
{
    public string Source { get; set; } = source;
    public ObjectKind Type { get; set; } = type;
}
