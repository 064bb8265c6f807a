using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks the Windows services of the host. The check is the ServiceMonitorService's, run with this monitor as its logger.
    /// </summary>
    public class ServiceMonitor : BaseServiceFunctionMonitor<ServiceMonitorModel, ServiceMonitorService>
    {
        public ServiceMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new ServiceMonitorService(null, Host, typeModel, this);
        }
    }
}
