using System;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;

namespace XPlatformWindowsShared.Wmi
{
    /// <summary>
    /// Connects to WMI on a host and runs WQL queries there. Under Mono, which has no WMI, queries
    /// fail with PlatformNotSupportedException; the helpers that return their own models
    /// (OperatingSystemHelper, ProcessUtil, NetworkUtilEx, ...) read this machine instead.
    /// </summary>
    public static class WmiUtil
    {
        public const string DEFAULT_NAMESPACE = @"root\cimv2";

        /// <summary>
        /// How many objects (or event records) a query hands over at a time.
        /// </summary>
        public const int DEFAULT_BLOCKSIZE = 100;

        /// <summary>
        /// The host each scope was made for, so that code can tell a scope of this machine from
        /// one of another host without asking WMI.
        /// </summary>
        private static readonly ConditionalWeakTable<ManagementScope, string> scopeHosts = new ConditionalWeakTable<ManagementScope, string>();

        /// <summary>
        /// True where WMI can be reached: on Windows, not under Mono.
        /// </summary>
        public static bool IsAvailable => Type.GetType("Mono.Runtime") == null && Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// A scope for the host's namespace (root\cimv2 by default). Credentials are used only for
        /// a remote host and only when a user name is given; a user name without a domain part is
        /// qualified with domain.
        /// </summary>
        public static ManagementScope GetManagementScope(string host, string userName, string password, string domain, string nameSpacePath)
        {
            if (string.IsNullOrEmpty(nameSpacePath))
            {
                nameSpacePath = DEFAULT_NAMESPACE;
            }
            if (string.IsNullOrEmpty(host) || XPlatformShared.NetworkUtil.IsHostNameOrIpLocal(host))
            {
                return Register(new ManagementScope($@"\\.\{nameSpacePath}"), ".");
            }
            if (!IsAvailable)
            {
                // Mono cannot hold connection options; the scope only records its host.
                return Register(new ManagementScope($@"\\{host}\{nameSpacePath}"), host);
            }
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                EnablePrivileges = true,
            };
            if (!string.IsNullOrEmpty(userName))
            {
                options.Username = userName.Contains("\\") || string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName;
                options.Password = password;
            }
            return Register(new ManagementScope($@"\\{host}\{nameSpacePath}", options), host);
        }

        /// <summary>
        /// True when the scope was made for this machine (or is null, which the helpers take as
        /// this machine); a scope not made here counts as remote.
        /// </summary>
        public static bool IsLocal(ManagementScope ms)
        {
            if (ms == null)
            {
                return true;
            }
            return scopeHosts.TryGetValue(ms, out var host) && host == ".";
        }

        /// <summary>
        /// Throws PlatformNotSupportedException unless the scope is of this machine: used where a
        /// helper answers from this machine because WMI is not there.
        /// </summary>
        public static void ThrowIfNotLocal(ManagementScope ms, string what)
        {
            if (!IsLocal(ms))
            {
                throw new PlatformNotSupportedException("WMI is not available on this platform, so " + what + " can only be read for this machine.");
            }
        }

        private static ManagementScope Register(ManagementScope ms, string host)
        {
            scopeHosts.Add(ms, host);
            return ms;
        }

        public static ManagementScope GetLocalManagementScope()
        {
            return GetManagementScope(Dns.GetHostName(), null, null, null, null);
        }

        /// <summary>
        /// The objects the query returns; the caller disposes the collection and each object.
        /// </summary>
        public static ManagementObjectCollection GetCollection(ManagementScope ms, string wql)
        {
            ThrowIfUnavailable(wql);
            using (var searcher = new ManagementObjectSearcher(ms, new ObjectQuery(wql)))
            {
                return searcher.Get();
            }
        }

        /// <summary>
        /// An enumerator over the objects the query returns; the caller disposes it.
        /// </summary>
        public static ManagementObjectCollection.ManagementObjectEnumerator GetEnumerator(this ManagementScope ms, string wql)
        {
            return GetCollection(ms, wql).GetEnumerator();
        }

        /// <summary>
        /// Escapes backslashes and single quotes for a WQL string literal.
        /// </summary>
        public static string Escape(string value)
        {
            return value?.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        private static void ThrowIfUnavailable(string wql)
        {
            if (!IsAvailable)
            {
                throw new PlatformNotSupportedException("WMI is not available on this platform. Query: " + wql);
            }
        }
    }
}
