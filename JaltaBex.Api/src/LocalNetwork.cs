using System.Net;
using System.Net.Sockets;

namespace JaltaBex.Api;

/// <summary>
/// A rede local do escritório: o nome deste computador na rede e quais endereços contam como
/// "rede local" para a API (o próprio computador, as faixas privadas e os endereços de enlace).
/// </summary>
public static class LocalNetwork
{
    /// <summary>Nome deste computador na rede.</summary>
    public static string HostName { get; } = ReadHostName();

    /// <summary>
    /// Se o endereço é do próprio computador ou da rede local: loopback, 10/8, 172.16/12,
    /// 192.168/16, 169.254/16 (enlace) e, no IPv6, fe80::/10 (enlace) e fc00::/7 (local única).
    /// Endereço desconhecido não é local.
    /// </summary>
    public static bool IsLocal(IPAddress? ip)
    {
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal;

        return false;
    }

    private static string ReadHostName()
    {
        try { return Dns.GetHostName(); }
        catch (SocketException) { return Environment.MachineName; }
    }
}
