/*
 * Binds file monitor templates to FileMonitorService over a Windows file system service for the
 * local host; the base class runs it and reports the result.
 */
using ServerManagerLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class FileController : BaseMonitorController<FileMonitorModel, ServerManagerWindowsLibrary.FileMonitorService>
    {
        /// <summary>
        /// The agent model supplies LastResultModel, which is passed to the service next to the
        /// model.
        /// </summary>
        public FileController(ConnectionData cd, TemplateModel templateModel, FileMonitorAgentModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            var fileSystemService = new ServerManagerWindowsLibrary.WindowsFileSystemService(hostModel, cts);
            service = new ServerManagerWindowsLibrary.FileMonitorService(null, hostModel, typeModel, typeModel.LastResultModel, fileSystemService,this, cts);
        }
    }
}
