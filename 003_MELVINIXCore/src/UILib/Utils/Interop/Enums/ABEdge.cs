/*
 * Screen edges numbered 0 to 3, with NONE at -1 outside that range.
 */
namespace UILib.Utils.Interop.Enums;

public enum ABEdge
{
    NONE = -1,
    ABELEFT = 0,
    ABETOP = 1,
    ABERIGHT = 2,
    ABEBOTTOM = 3,
}
