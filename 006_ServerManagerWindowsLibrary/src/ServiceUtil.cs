using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Starts, stops and asks about a Windows service on a host through the service control
    /// manager (ServiceController). A start or stop waits up to a minute for the service to
    /// reach the state, and is false when it does not.
    /// </summary>
    public static class ServiceUtil
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

        public static bool IsServiceRunning(string host, string serviceName)
        {
            using (var sc = new ServiceController(serviceName, host))
            {
                return sc.Status == ServiceControllerStatus.Running;
            }
        }

        public static Task<bool> StartService(string host, string serviceName, string[] args = null)
        {
            return Task.Run(() =>
            {
                using (var sc = new ServiceController(serviceName, host))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start(args ?? new string[0]);
                        sc.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                    }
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
    }
}
