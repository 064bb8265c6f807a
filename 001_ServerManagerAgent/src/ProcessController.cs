/*
 * Wires the process monitor into the agent's shared monitor controller by building its
 * ProcessMonitorService.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class ProcessController : BaseMonitorController<ProcessMonitorModel, ProcessMonitorService>
    {
        public ProcessController(ConnectionData cd, TemplateModel templateModel, ProcessMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The base constructor runs before this body, so hostModel is already set; the
            // controller passes itself as the service's last argument.
            service = new ProcessMonitorService(null, hostModel, typeModel, this);
        }
    }
}
