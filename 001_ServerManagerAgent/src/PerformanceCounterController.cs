/*
 * Binds performance counter templates to PerformanceCounterService for the local host; the base
 * class runs the service and sends its result to the server.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class PerformanceCounterController : BaseMonitorController<PerformanceCounterMonitorModel, PerformanceCounterService>
    {
        public PerformanceCounterController(ConnectionData cd, TemplateModel templateModel, PerformanceCounterMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // No cancellation source is passed to this service.
            service = new PerformanceCounterService(null, hostModel, typeModel, this);
        }
    }
}
