/*
 * Wires the service monitor into the agent's shared monitor controller by building its
 * ServiceMonitorService.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class ServiceController : BaseMonitorController<ServiceMonitorModel, ServiceMonitorService>
    {
        public ServiceController(ConnectionData cd, TemplateModel templateModel, ServiceMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The base constructor runs before this body, so hostModel is already set; the
            // controller passes itself as the service's last argument.
            service = new ServiceMonitorService(null, hostModel, typeModel, this);
        }
    }
}
