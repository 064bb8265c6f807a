using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using XPlatformShared;
using XPlatformWindowsShared.Wmi;

namespace XPlatformWindowsShared.Net
{
    public static partial class NetworkUtilEx
    {
        /// <summary>
        /// The domain, host name and fully qualified name of the host the scope is connected to,
        /// and its IP addresses. With WMI it reads Win32_ComputerSystem and the enabled adapters'
        /// addresses; without it (Mono) it reads this machine's own names and adapters, for a scope
        /// of this machine only.
        /// </summary>
        public static void GetComputerInformation(ManagementScope ms, ref string domain, ref string hostname, ref string fqdn, List<string> addresses)
        {
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the computer information");
                hostname = NetworkUtil.LocalHostName;
                domain = NetworkUtil.GetDomainName();
                fqdn = NetworkUtil.GetFQDN();
                addresses.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(a => a.Address.ToString()));
                return;
            }

            using (var collection = WmiUtil.GetCollection(ms, "Select Name, Domain, DNSHostName from Win32_ComputerSystem"))
            {
                foreach (ManagementObject mo in collection)
                {
                    using (mo)
                    {
                        hostname = (mo["DNSHostName"] as string) ?? (mo["Name"] as string);
                        domain = mo["Domain"] as string;
                        fqdn = string.IsNullOrEmpty(domain) ? hostname : hostname + "." + domain;
                    }
                }
            }
            using (var collection = WmiUtil.GetCollection(ms, "Select IPAddress from Win32_NetworkAdapterConfiguration where IPEnabled = True"))
            {
                foreach (ManagementObject mo in collection)
                {
                    using (mo)
                    {
                        if (mo["IPAddress"] is string[] ips)
                        {
                            addresses.AddRange(ips);
                        }
                    }
                }
            }
        }
    }
}
