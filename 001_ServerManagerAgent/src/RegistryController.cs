/*
 * Binds registry monitor templates to RegistryMonitorService for the local host; the base class
 * runs the service and sends its result.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class RegistryController : BaseMonitorController<RegistryMonitorModel, RegistryMonitorService>
    {
        public RegistryController(ConnectionData cd, TemplateModel templateModel, RegistryMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // This controller is passed as the service's ISenderLogger.
            service = new RegistryMonitorService(null, hostModel, typeModel, this);
        }
    }
}
