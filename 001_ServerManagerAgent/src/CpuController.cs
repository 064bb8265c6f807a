/*
 * Wires the CPU monitor into the agent's shared monitor controller by building its
 * CpuMonitorService.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class CpuController : BaseMonitorController<CpuMonitorModel, CpuMonitorService>
    {
        public CpuController(ConnectionData cd, TemplateModel templateModel, CpuMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The base constructor has already run, so hostModel is set here; the controller
            // passes itself as the service's last argument.
            service = new CpuMonitorService(null, hostModel, typeModel, this);
        }
    }
}
