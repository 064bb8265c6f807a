/*
 * Wires the disk-space monitor into the agent's shared monitor controller by building its
 * DiskSpaceMonitorService.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class DiskSpaceController : BaseMonitorController<DiskSpaceMonitorModel, DiskSpaceMonitorService>
    {
        public DiskSpaceController(ConnectionData cd, TemplateModel templateModel, DiskSpaceMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The base constructor runs before this body, so hostModel is already set; the
            // controller passes itself as the service's last argument.
            service = new DiskSpaceMonitorService(null, hostModel, typeModel, this);
        }
    }
}
