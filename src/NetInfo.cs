/*
 * Picks the LAN IPv4 address that phones should push to by scoring every address on interfaces
 * that are up and returning the highest. If none qualifies or enumeration throws, it asks the OS
 * which local address a UDP route would use, and as a last resort it returns loopback.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace StreamRelay;

/// <summary>取本机局域网 IPv4（OBS 媒体源填：rtmp://IP:1935/&lt;路径&gt;）。</summary>
internal static class NetInfo
{
    public static string LocalIp()
    {
        try
        {
            var candidates = new List<(int score, string ip)>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                bool hasGateway = false;
                try { hasGateway = props.GatewayAddresses.Any(g => g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)); } catch { }
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    var s = ua.Address.ToString();
                    if (s.StartsWith("169.254.")) continue;
                    // Example: Wi-Fi with an IPv4 gateway and a 192.168 address scores 30+100+10 =
                    // 140, which beats wired Ethernet without a gateway on 10.x at 20+10 = 30.
                    int score = 10;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score = 30;
                    else if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score = 20;
                    if (hasGateway) score += 100;
                    if (IsPrivate(s)) score += 10;
                    candidates.Add((score, s));
                }
            }
            var best = candidates.OrderByDescending(x => x.score).Select(x => x.ip).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(best)) return best!;
        }
        catch { }
        try
        {
            // Connecting a UDP socket sends nothing; it only makes the OS choose a route and bind
            // a local address, which is then read back.
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect("223.5.5.5", 53);
            if (sock.LocalEndPoint is IPEndPoint ep) return ep.Address.ToString();
        }
        catch { }
        return "127.0.0.1";
    }

    private static bool IsPrivate(string ip)
    {
        return ip.StartsWith("192.168.") || ip.StartsWith("10.") ||
               (ip.StartsWith("172.") && ip.Length > 4 && int.TryParse(ip.Split('.')[1], out var s) && s >= 16 && s <= 31);
    }
}
