using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks registry values of the host. The check is the RegistryMonitorService's, run with this monitor as its logger.
    /// </summary>
    public class RegistryMonitor : BaseServiceFunctionMonitor<RegistryMonitorModel, RegistryMonitorService>
    {
        public RegistryMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new RegistryMonitorService(null, Host, typeModel, this);
        }
    }
}
