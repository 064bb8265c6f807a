/*
 * Wires the memory monitor into the agent's shared monitor controller by building its
 * MemoryMonitorService.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class MemoryController : BaseMonitorController<MemoryMonitorModel, MemoryMonitorService>
    {
        public MemoryController(ConnectionData cd, TemplateModel templateModel, MemoryMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The base constructor runs before this body, so hostModel is already set; the
            // controller passes itself as the service's last argument.
            service = new MemoryMonitorService(null, hostModel, typeModel, this);
        }
    }
}
