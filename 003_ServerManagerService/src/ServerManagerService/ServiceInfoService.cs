using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using XPlatformShared;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerService
{
    /// <summary>A service of a host: its name and the name it is shown by.</summary>
    public class ServiceInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Lists the services of a host through Win32_Service; without WMI (Mono) only this machine's
    /// services can be listed, through the service controller.
    /// </summary>
    public class ServiceInfoService
    {
        private readonly ManagementScope scope;
        private readonly bool verbose;
        private readonly Action<Level, string> log;

        public ServiceInfoService(ManagementScope scope, bool verbose, Action<Level, string> log)
        {
            this.scope = scope;
            this.verbose = verbose;
            this.log = log;
        }

        public List<ServiceInfo> GetInstances()
        {
            var list = new List<ServiceInfo>();
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(scope, "the services");
                foreach (var sc in ServiceController.GetServices())
                {
                    using (sc)
                    {
                        list.Add(new ServiceInfo { Name = sc.ServiceName, DisplayName = sc.DisplayName });
                    }
                }
            }
            else
            {
                foreach (ManagementObject mo in WmiUtil.GetCollection(scope, "Select Name, DisplayName from Win32_Service"))
                {
                    using (mo)
                    {
                        list.Add(new ServiceInfo { Name = mo["Name"] as string, DisplayName = mo["DisplayName"] as string });
                    }
                }
            }
            if (verbose)
            {
                log?.Invoke(Level.Debug, $"Services: {list.Count}");
            }
            return list;
        }
    }
}
