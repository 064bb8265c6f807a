using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks the files of folders (count, size, age). Built the same way as the directory
    /// cleaner: the service gets the last stored result for this host and template, and this
    /// monitor as its logger.
    /// </summary>
    public class FileMonitor : BaseServiceFunctionMonitor<FileMonitorModel, FileMonitorService>
    {
        public FileMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer) { }

        protected override void InitializeService()
        {
            var fsService = new FileSystemService(Host, cts);
            SResultModel previousResult = MonitorsObject.Instance.GetState(Host, Template)?.SResultModel;
            service = new FileMonitorService(null, Host, typeModel, previousResult, fsService, this, cts);
            base.InitializeService();
        }
    }
}
