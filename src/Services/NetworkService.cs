using System.Net;
using System.Net.NetworkInformation;

namespace MixSwitchBridge.Services;

public sealed record AdapterInfo(string Id, string Name, string Ip);

public static class NetworkService
{
    /// <summary>
    /// These hints are matched as substrings of the lower-cased name plus description. Any adapter
    /// whose text contains one is pushed down the list.
    /// </summary>
    private static readonly string[] VirtualHints =
    [
        "virtual", "vmware", "vbox", "hyper-v", "vethernet",
        "wsl", "docker", "tap-", "loopback", "bluetooth"
    ];

    /// <summary>
    /// Lista las interfaces que tienen una dirección IPv4 utilizable,
    /// ordenadas de mejor a peor candidata. Un adaptador que esté OFF
    /// no tendrá ninguna entrada en NetworkInterface.GetAllNetworkInterfaces()
    /// con OperationalStatus == Up, así que ya va filtrado en origen.
    /// </summary>
    public static List<AdapterInfo> GetAdapters()
    {
        var list = new List<(AdapterInfo Info, int Score)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                var props = nic.GetIPProperties();
                // Only the first usable IPv4 address of each adapter is kept.
                var ipv4 = props.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                         && !IPAddress.IsLoopback(a.Address)
                                         && !a.Address.ToString().StartsWith("169.254", StringComparison.Ordinal));
                if (ipv4 is null) continue;

                // Scoring is +10 for an IPv4 gateway, -20 for a virtual hint and +2 for Ethernet
                // or Wi-Fi. A Wi-Fi card with a gateway scores 12. A virtual Ethernet adapter with
                // a gateway scores -8 (10 - 20 + 2).
                int score = 0;
                bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily ==
                    System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                if (hasGateway) score += 10;

                var nameLower = (nic.Name + " " + nic.Description).ToLowerInvariant();
                if (VirtualHints.Any(h => nameLower.Contains(h))) score -= 20;

                if (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                    score += 2;

                list.Add((new AdapterInfo(nic.Id, nic.Name, ipv4.Address.ToString()), score));
            }
        }
        catch (Exception ex)
        {
            // Adapters collected before the failure are still returned, so the list may be partial
            // or empty.
            Log.Warn("No se pudieron listar los adaptadores de red", ex);
        }

        // OrderByDescending is stable, so adapters with equal scores keep their enumeration order.
        return list.OrderByDescending(x => x.Score)
                   .Select(x => x.Info).ToList();
    }

    /// <summary>
    /// Devuelve la IP por la que deben escuchar los puertos: la del adaptador elegido
    /// o, si está en "auto", la del mejor candidato.
    /// </summary>
    public static string ResolveIp(string adapterId, IReadOnlyList<AdapterInfo> adapters)
    {
        // A saved adapter that is no longer listed falls back to the best candidate. With no
        // adapters at all, the result is an empty string.
        if (adapterId != "auto")
        {
            var chosen = adapters.FirstOrDefault(a => a.Id == adapterId);
            if (chosen is not null) return chosen.Ip;
        }
        return adapters.FirstOrDefault()?.Ip ?? "";
    }
}
