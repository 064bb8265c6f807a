/*
 * Starts or stops a Windows service either through its ServiceController or, when hostName is
 * local according to IsHostNameOrIpLocal, by running net start or net stop elevated with the runas
 * verb. The elevated path shows a UAC prompt. It acts on CBSServiceModel.SERVICE_KEY rather than
 * the controller's own service and waits at most 30 seconds for net to exit.
 */
using ServerManagerLibrary;
using System.Diagnostics;
using System.ServiceProcess;
using XPlatformShared;

namespace System.ServiceProcess
{
    public static class ServiceControllerExtensions
    {
        const int TIMEOUT = 30000;

        public static void Start(this ServiceController sc, string hostName, string[] args)
        {
            // Only an argument-free local start goes through net; with args the controller is used
            // even on the local host.
            if (args == null && hostName.IsHostNameOrIpLocal())
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = "net",
                    Arguments = $"start {CBSServiceModel.SERVICE_KEY}",
                    CreateNoWindow = false
                };

                // Declining the elevation prompt makes Process.Start throw to the caller; a
                // timeout returns without any error.
                Process.Start(info).WaitForExit(TIMEOUT);
            }
            else if (args == null)
            {
                sc.Start();
            }
            else
            {
                sc.Start(args);
            }
        }

        public static void Stop(this ServiceController sc, string hostName)
        {
            // Every local stop takes the elevated net path; only remote hosts use the controller
            // directly.
            if (hostName.IsHostNameOrIpLocal())
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = "net",
                    Arguments = $"stop {CBSServiceModel.SERVICE_KEY}",
                    CreateNoWindow = false
                };

                Process.Start(info).WaitForExit(TIMEOUT);
            }
            else
            {
                sc.Stop();
            }
        }
    }
}
