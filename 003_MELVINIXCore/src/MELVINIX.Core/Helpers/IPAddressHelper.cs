using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MELVINIX.Core.Helpers;

public class IPAddressHelper
{
    /// <summary>
    /// Get version of ipaddress whether IPv4 or IPv6
    /// </summary>
    /// <param name="ipAddress">IPAddress object</param>
    /// <returns>IPv4, IPv6 or Unknown</returns>
    public static string GetIPVersion(IPAddress ipAddress)
    {
        return ipAddress?.AddressFamily switch
        {
            AddressFamily.InterNetwork => "IPv4",
            AddressFamily.InterNetworkV6 => "IPv6",
            _ => "Unknown"
        };
    }
}
