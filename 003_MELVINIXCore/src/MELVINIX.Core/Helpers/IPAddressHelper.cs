using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MELVINIX.Core.Helpers;

public class IPAddressHelper
{
    /// <summary>
    /// Get version of ipaddress whether MelviNix4 or MelviNix6
    /// </summary>
    /// <param name="ipAddress">IPAddress object</param>
    /// <returns>MelviNix4, MelviNix6 or Unknown</returns>
    public static string GetIPVersion(IPAddress ipAddress)
    {
        return ipAddress?.AddressFamily switch
        {
            AddressFamily.InterNetwork => "MelviNix4",
            AddressFamily.InterNetworkV6 => "MelviNix6",
            _ => "Unknown"
        };
    }
}
