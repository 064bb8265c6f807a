/*
 * Binds delete-temp-files templates to DeleteTempFilesService for the local host; the base class
 * runs it and reports the result to the server.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class DeleteTempFilesController : BaseMonitorController<DeleteTempFilesModel, DeleteTempFilesService>
    {
        public DeleteTempFilesController(ConnectionData cd, TemplateModel templateModel, DeleteTempFilesModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // Passes this controller, which implements ISenderLogger, so the service can log
            // through its prefixed methods.
            service = new DeleteTempFilesService(null, hostModel, typeModel, this);
        }
    }
}
