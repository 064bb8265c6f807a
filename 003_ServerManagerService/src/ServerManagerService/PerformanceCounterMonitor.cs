using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks performance counters of the host. The check is the PerformanceCounterService's, run with this monitor as its logger.
    /// </summary>
    public class PerformanceCounterMonitor : BaseServiceFunctionMonitor<PerformanceCounterMonitorModel, PerformanceCounterService>
    {
        public PerformanceCounterMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new PerformanceCounterService(null, Host, typeModel, this);
        }
    }
}
