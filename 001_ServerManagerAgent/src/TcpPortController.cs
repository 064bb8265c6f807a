/*
 * Binds TCP port monitor templates to TcpPortMonitorService for the local host; the base class
 * runs the service and reports the result.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class TcpPortController : BaseMonitorController<TcpPortMonitorModel, TcpPortMonitorService>
    {
        public TcpPortController(ConnectionData cd, TemplateModel templateModel, TcpPortMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // No cancellation source is passed to this service.
            service = new ServerManagerWindowsLibrary.TcpPortMonitorService(null, hostModel, typeModel, this);
        }
    }
}
