using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks processes of the host. The check is the ProcessMonitorService's, run with this monitor as its logger.
    /// </summary>
    public class ProcessMonitor : BaseServiceFunctionMonitor<ProcessMonitorModel, ProcessMonitorService>
    {
        public ProcessMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new ProcessMonitorService(null, Host, typeModel, this);
        }
    }
}
