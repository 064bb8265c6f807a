/*
 * Binds PowerShell monitor templates to PowerShellMonitorService for the local host; the base
 * class runs the service and sends the result to the server.
 */
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class PowerShellController : BaseMonitorController<ServerManagerLibrary.PowerShellMonitorModel, ServerManagerWindowsLibrary.PowerShellMonitorService>
    {
        public PowerShellController(ConnectionData cd, ServerManagerLibrary.TemplateModel templateModel, ServerManagerLibrary.PowerShellMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The service gets the host, the model and this controller as its logger, but no
            // cancellation source.
            service = new ServerManagerWindowsLibrary.PowerShellMonitorService(null, hostModel, typeModel, this);
        }
    }
}
