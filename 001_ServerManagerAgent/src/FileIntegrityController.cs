/*
 * Binds file integrity templates to FileIntegrityMonitorService over a Windows file system
 * service; the base class runs it and reports the result.
 */
using ServerManagerLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class FileIntegrityController : BaseMonitorController<ServerManagerLibrary.FileIntegrityMonitorModel, ServerManagerWindowsLibrary.FileIntegrityMonitorService>
    {
        /// <summary>
        /// Accepts the agent-specific model, whose LastResultModel goes to the service along with
        /// the file system service and the cancellation source.
        /// </summary>
        public FileIntegrityController(ConnectionData cd, TemplateModel templateModel, FileIntegrityMonitorAgentModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            var fileSystemService = new ServerManagerWindowsLibrary.WindowsFileSystemService(hostModel, cts);
            service = new ServerManagerWindowsLibrary.FileIntegrityMonitorService(null, hostModel, typeModel, typeModel.LastResultModel, fileSystemService, this, cts);
        }
    }
}
