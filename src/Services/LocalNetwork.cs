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

    /// <summary>
    /// Whether something on this machine accepts a TCP connection on the port within a second.
    /// </summary>
    public static bool IsLoopbackPortOpen(int port)
    {
        using var client = new TcpClient();
        try
        {
            return client.ConnectAsync(IPAddress.Loopback, port).Wait(1000);
        }
        catch (AggregateException)
        {
            return false;
        }
    }
}
