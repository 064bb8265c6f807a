using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Deletes the host's unused temporary files. The check is the DeleteTempFilesService's, run with this monitor as its logger.
    /// </summary>
    public class DeleteTempFiles : BaseServiceFunctionMonitor<DeleteTempFilesModel, DeleteTempFilesService>
    {
        public DeleteTempFiles(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            service = new DeleteTempFilesService(null, Host, typeModel, this);
        }
    }
}
