using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace XPlatformWindowsShared.Net
{
    /// <summary>
    /// Facts about this computer's network identity. On Windows these came from WMI, which Mono lacks; they
    /// are read from the operating system's network interfaces instead.
    /// </summary>
    public static partial class NetworkUtilEx
    {
        /// <summary>
        /// This computer's host name, its IPv4 address and the MAC address (12 hex digits) of its main network
        /// adapter, plus the MAC addresses of its other adapters. The main adapter is the first one that is up
        /// and has an IPv4 address and a gateway, else the first that is up with an IPv4 address, else the
        /// first with a MAC address. The loopback adapter is never used.
        /// </summary>
        public static void GetComputerInformation(ref string host, ref string ip, ref string mac, List<string> alternateMacs)
        {
            host = Dns.GetHostName();

            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .ToList();

            NetworkInterface main = adapters.FirstOrDefault(i => IsUp(i) && GetIPv4(i) != null && i.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                ?? adapters.FirstOrDefault(i => IsUp(i) && GetIPv4(i) != null)
                ?? adapters.FirstOrDefault();

            if (main != null)
            {
                mac = main.GetPhysicalAddress().ToString();
                ip = GetIPv4(main)?.ToString() ?? string.Empty;
            }

            foreach (NetworkInterface adapter in adapters)
            {
                string adapterMac = adapter.GetPhysicalAddress().ToString();
                if (adapter != main && adapterMac != mac && !alternateMacs.Contains(adapterMac))
                {
                    alternateMacs.Add(adapterMac);
                }
            }
        }

        private static bool IsUp(NetworkInterface adapter)
        {
            return adapter.OperationalStatus == OperationalStatus.Up;
        }

        private static IPAddress GetIPv4(NetworkInterface adapter)
        {
            return adapter.GetIPProperties().UnicastAddresses
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
