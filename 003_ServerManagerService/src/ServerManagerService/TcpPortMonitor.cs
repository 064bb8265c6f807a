using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks that TCP ports of the host answer. The check is the TcpPortMonitorService's, run with this monitor as its logger.
    /// </summary>
    public class TcpPortMonitor : BaseServiceFunctionMonitor<TcpPortMonitorModel, TcpPortMonitorService>
    {
        public TcpPortMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new TcpPortMonitorService(null, Host, typeModel, this);
        }
    }
}
