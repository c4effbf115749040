using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// MAC address collection for hardware identification.
    /// </summary>
    public static class MacAddressHelper
    {
        /// <summary>
        /// The game's login servers. QUAVILIA_GAME_HOST, read once, points them at other hosts, as
        /// QUAVILIA_API_BASE does for the web API: one host for both (e.g. 127.0.0.1), or "live,test".
        /// </summary>
        private static readonly string[] GameHostOverride = Environment.GetEnvironmentVariable("QUAVILIA_GAME_HOST")?.Split(',');
        internal static readonly string LiveGameHost = GameHostOverride?[0] ?? "play.server.example";
        internal static readonly string TestGameHost = GameHostOverride?[GameHostOverride.Length - 1] ?? "192.168.1.100";

        /// <summary>
        /// Returns the MAC of the fastest active, non-loopback, non-tunnel adapter.
        /// </summary>
        public static string GetActiveAdapterMac()
        {
            try
            {
                // Adapters must be up, not loopback or tunnel, and have a 6-byte address. Equal
                // speeds keep enumeration order.
                var best = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                             && n.GetPhysicalAddress()?.GetAddressBytes().Length == 6)
                    .OrderByDescending(n => n.Speed)   // higher Speed = better
                    .FirstOrDefault();

                if (best == null) return string.Empty;
                var bytes = best.GetPhysicalAddress().GetAddressBytes();
                // Gives 12 uppercase hex digits with no separators, e.g. "001A2B3C4D5E". An empty
                // string means no adapter matched or the lookup failed.
                return BitConverter.ToString(bytes).Replace("-", "");
            }
            catch (Exception e) { Logger.Warn("MAC lookup failed", e); return string.Empty; }
        }

        /// <summary>
        /// MAC of the NIC used to reach the game login server.
        /// The OS picks the source address for a UDP connect (no packet is sent); the matching
        /// Ethernet or Wi-Fi adapter's MAC is returned.
        /// </summary>
        public static async Task<string> GetGameMacAsync(bool testServer)
        {
            try
            {
                var host = testServer ? TestGameHost : LiveGameHost;

                // If the host does not resolve, return null.
                // DNS lookups are capped at 3 seconds.
                if (!IPAddress.TryParse(host, out var target))
                {
                    var lookup = Dns.GetHostAddressesAsync(host);
                    // After the 3-second timeout the lookup task is left running and its result is
                    // ignored.
                    if (await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false) != lookup)
                    {
                        Logger.Warn($"Game MAC: {host} did not resolve in time", null);
                        return null;
                    }
                    target = (await lookup.ConfigureAwait(false))
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    // Only IPv4 targets are used, to match the IPv4-only socket and address
                    // comparison below.
                    if (target == null) return null;
                }

                IPAddress localAddress;
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // The port only lets the OS choose a route. Connect on a UDP socket sends
                    // nothing.
                    socket.Connect(target, 8888);
                    localAddress = ((IPEndPoint)socket.LocalEndPoint).Address;
                }

                // Match the source IP back to its interface, only for Ethernet or Wi-Fi adapters.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var type = (int)nic.NetworkInterfaceType;
                    if (type != (int)NetworkInterfaceType.Ethernet && type != (int)NetworkInterfaceType.Wireless80211) continue;

                    // Only each adapter's first IPv4 unicast address is compared with the source
                    // address.
                    var ip = nic.GetIPProperties().UnicastAddresses
                        .Select(u => u.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ip != null && ip.Equals(localAddress))
                    {
                        var mac = nic.GetPhysicalAddress()?.GetAddressBytes();
                        // Dash-separated, e.g. "00-1A-2B-3C-4D-5E". Null from this method means
                        // resolution failed, and an empty string means no Ethernet or Wi-Fi
                        // adapter matched.
                        return mac == null || mac.Length == 0 ? string.Empty : BitConverter.ToString(mac);
                    }
                }
                return string.Empty;
            }
            catch (Exception e) { Logger.Warn("Game MAC lookup failed", e); return null; }
        }
    }
}
