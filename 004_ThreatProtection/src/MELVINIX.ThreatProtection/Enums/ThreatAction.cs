/*
 * Lists the actions that can be applied to a threat, each with Description text. BlockDownload is
 * fixed at 0 and the rest count up from it.
 */
using System.ComponentModel;

namespace MELVINIX.ThreatProtection.Enums
{
    public enum ThreatAction
    {
        [Description("Blocked malicious file download")]
        BlockDownload = 0,

        [Description("Quarantined malicious file")]
        Quarantine,

        [Description("Blocked malicious file")]
        BlockFile,

        [Description("Allowed")]
        Allow,

        [Description("Detected")]
        Detect,

        [Description("Deleted")]
        Deleted,
    }
}
