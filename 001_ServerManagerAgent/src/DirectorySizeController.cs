/*
 * Binds directory-size templates to DirectorySizeMonitorService over a Windows file system service
 * for the local host; the base class runs it and reports the result.
 */
using ServerManagerLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class DirectorySizeController : BaseMonitorController<DirectorySizeMonitorModel, ServerManagerWindowsLibrary.DirectorySizeMonitorService>
    {
        /// <summary>
        /// Takes the agent-specific model so that its LastResultModel can be passed to the service
        /// along with the model itself.
        /// </summary>
        public DirectorySizeController(ConnectionData cd, TemplateModel templateModel, DirectorySizeMonitorAgentModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            var fileSystemService = new ServerManagerWindowsLibrary.WindowsFileSystemService(hostModel, cts);
            service = new ServerManagerWindowsLibrary.DirectorySizeMonitorService(null, hostModel, typeModel, typeModel.LastResultModel, fileSystemService, this, cts);
        }
    }
}
