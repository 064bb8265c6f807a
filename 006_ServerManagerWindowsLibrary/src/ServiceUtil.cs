using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Starts, stops and asks about a Windows service on a host through the service control
    /// manager (ServiceController). A start or stop waits up to a minute for the service to
    /// reach the state, and is false when it does not.
    /// </summary>
    public static class ServiceUtil
    {
        /// <summary>
        /// Applies to each single start or stop. A restart can therefore wait up to two minutes.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

        public static bool IsServiceRunning(string host, string serviceName)
        {
            using (var sc = new ServiceController(serviceName, host))
            {
                return sc.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Runs on the thread pool because WaitForStatus blocks the calling thread.
        /// </summary>
        public static Task<bool> StartService(string host, string serviceName, string[] args = null)
        {
            return Task.Run(() =>
            {
                using (var sc = new ServiceController(serviceName, host))
                {
                    // Start is called only when the service is not already running, because
                    // starting a running service throws InvalidOperationException.
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        // A null args becomes an empty array for Start.
                        sc.Start(args ?? new string[0]);
                        sc.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                    }
                    // ServiceController caches Status. Refresh makes the returned result the
                    // current state rather than the one read before Start.
                    sc.Refresh();
                    return sc.Status == ServiceControllerStatus.Running;
                }
            });
        }

        public static Task<bool> StopService(string host, string serviceName)
        {
            return Task.Run(() =>
            {
                using (var sc = new ServiceController(serviceName, host))
                {
                    // Stop is skipped for a stopped service, because stopping one throws
                    // InvalidOperationException.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                    }
                    sc.Refresh();
                    return sc.Status == ServiceControllerStatus.Stopped;
                }
            });
        }
    
        /// <summary>
        /// The account a service signs in as, from its ObjectName in the host's registry: { domain, user }; both
        /// empty for the local system account.
        /// </summary>
        public static string[] GetServiceLogonUsernameDomain(string host, string serviceKey)
        {
            using (var hklm = string.IsNullOrEmpty(host) || host == "." || host == "localhost" || host == "127.0.0.1"
                ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host))
            using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceKey))
            {
                // A missing service key or ObjectName becomes an empty string and falls through to
                // { "", "" }.
                var objectName = key?.GetValue("ObjectName") as string ?? string.Empty;
                // LocalSystem and the NT AUTHORITY accounts, such as "NT
                // AUTHORITY\NetworkService", have no domain or user to report.
                if (objectName.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) || objectName.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase))
                    return new[] { string.Empty, string.Empty };
                // "CORP\svc" gives { "CORP", "svc" }, and ".\svc" gives { ".", "svc" }.
                int slash = objectName.IndexOf('\\');
                if (slash >= 0)
                    return new[] { objectName.Substring(0, slash), objectName.Substring(slash + 1) };
                int at = objectName.IndexOf('@');
                return at >= 0 ? new[] { objectName.Substring(at + 1), objectName.Substring(0, at) } : new[] { string.Empty, objectName };
            }
        }

        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// Passed for the service type, start type and error control so that those settings stay as
        /// they are.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl, string binaryPathName,
            string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Sets the account a service signs in as (a null user: the local system account) through the host's
        /// service control manager, then restarts the service so that it runs as that account.
        /// </summary>
        public static async Task ChangeServiceConfiguration(string host, string serviceName, string serviceKey, string userName, string pswd, string domain)
        {
            // A null user gives LocalSystem. User "svc" with an empty domain gives ".\svc", and
            // with domain "CORP" it gives "CORP\svc".
            string account = userName == null ? "LocalSystem" : string.IsNullOrEmpty(domain) ? @".\" + userName : domain + "\\" + userName;
            // A null host opens this machine's service control manager.
            IntPtr manager = OpenSCManager(host, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr service = OpenService(manager, serviceKey, SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    // The null path, group, dependencies and display name leave those settings
                    // unchanged. LocalSystem is given an empty password.
                    if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, account, userName == null ? "" : pswd, null))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // Each handle is closed even when a later call throws. The service handle is
                    // closed before the manager handle.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
            // A service takes on a new account only when it starts, so it is restarted. The
            // configuration stays changed even if the restart fails.
            await StopService(host, serviceName);
            await StartService(host, serviceName);
        }
    }
}
