/*
 * Split tunneling mode; None is -1, so Application takes value zero.
 */
namespace CyviNor.Enums;

public enum SplitTunnelingType
{
    None = -1,
    Application,
    Domain
}
