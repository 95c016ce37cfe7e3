/*
 * Classifies threats by kind. None is 0, the default value of the enum, and it is the only member
 * without a Description attribute, so a Description lookup finds no text for it.
 */
using System.ComponentModel;

namespace MELVINIX.ThreatProtection.Enums
{
    public enum ThreatCategory
    {
        None = 0,

        [Description("Virus")]
        Virus,

        [Description("Spyware")]
        Spyware,

        [Description("Adware")]
        Adware,

        [Description("Spam")]
        Spam,

        [Description("Rootkit")]
        Rootkit,

        [Description("Dialer")]
        Dialer,

        [Description("App")]
        App,

        [Description("ArchBomb")]
        ArchBomb,

        [Description("NetworkAttack")]
        NetworkAttack
    }
}
