using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace XPlatformShared
{
    /// <summary>
    /// Names and addresses of this machine and of other hosts.
    /// </summary>
    public static class NetworkUtil
    {
        public static string LocalHostName => Dns.GetHostName();

        /// <summary>
        /// The machine's DNS domain, or empty when it has none.
        /// </summary>
        public static string GetDomainName()
        {
            return IPGlobalProperties.GetIPGlobalProperties().DomainName ?? string.Empty;
        }

        /// <summary>
        /// The machine's fully qualified name (host name plus domain, when there is one).
        /// </summary>
        public static string GetFQDN()
        {
            var domain = GetDomainName();
            var host = LocalHostName;
            if (string.IsNullOrEmpty(domain) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return Dns.GetHostEntry(host).HostName;
                }
                catch (SocketException)
                {
                    return host;
                }
            }
            return host + "." + domain;
        }

        /// <summary>
        /// True for "localhost", "." , this machine's name (with or without domain) and any of its
        /// addresses.
        /// </summary>
        public static bool IsHostNameOrIpLocal(string host)
        {
            if (string.IsNullOrEmpty(host) || host == "." || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var local = LocalHostName;
            if (string.Equals(host, local, StringComparison.OrdinalIgnoreCase)
                || host.StartsWith(local + ".", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (IPAddress.TryParse(host, out var address))
            {
                if (IPAddress.IsLoopback(address))
                {
                    return true;
                }
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Any(a => a.Address.Equals(address));
            }
            return false;
        }

        /// <summary>
        /// The host's IPv4 address as text (its first address when it has no IPv4 one); an
        /// address is returned as it is, and a name that does not resolve gives null.
        /// </summary>
        public static string GetAddressFromHostNameOrAddress(string hostNameOrAddress)
        {
            if (IPAddress.TryParse(hostNameOrAddress, out var address))
            {
                return address.ToString();
            }
            try
            {
                var addresses = Dns.GetHostAddresses(hostNameOrAddress);
                var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                return ip?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// The sender's address as text; an IPv4 address carried in IPv6 form is given as IPv4.
        /// </summary>
        public static string GetAddress(IPEndPoint endPoint)
        {
            var address = endPoint.Address;
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            return address.ToString();
        }

        /// <summary>
        /// The host name DNS gives for the address, cut at the first dot; the address itself when
        /// the lookup fails.
        /// </summary>
        public static string TryResolveHost(string ip)
        {
            var name = TryGetFQDNFromIp(ip);
            if (name == ip || IPAddress.TryParse(name, out _))
            {
                return ip;
            }
            var dot = name.IndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        /// <summary>
        /// The fully qualified name DNS gives for the address; the address itself when the lookup
        /// fails.
        /// </summary>
        public static string TryGetFQDNFromIp(string ip)
        {
            try
            {
                var name = Dns.GetHostEntry(ip).HostName;
                return string.IsNullOrEmpty(name) ? ip : name;
            }
            catch (SocketException)
            {
                return ip;
            }
            catch (ArgumentException)
            {
                return ip;
            }
        }
    }
}
