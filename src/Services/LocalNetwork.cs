using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace StreamCam.Services;

public static class LocalNetwork
{
    /// <summary>
    /// The IPv4 address of an interface that is up, one with a gateway first; 127.0.0.1 when
    /// there is none.
    /// </summary>
    public static string GetBestLocalIPv4Address()
    {
        var candidates =
            from network in NetworkInterface.GetAllNetworkInterfaces()
            where network.OperationalStatus == OperationalStatus.Up
            let properties = network.GetIPProperties()
            from unicast in properties.UnicastAddresses
            where unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address)
            orderby properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork) descending
            select unicast.Address.ToString();
        return candidates.FirstOrDefault() ?? "127.0.0.1";
    }
}
