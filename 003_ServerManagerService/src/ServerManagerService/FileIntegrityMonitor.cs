/*
 * Connects the file-integrity monitor to its worker service. When initialization runs, a
 * FileIntegrityMonitorService is created from a FileSystemService for the host, the shared
 * cancellation source, and the last stored result for this host and template, and then base
 * initialization continues.
 */
using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class FileIntegrityMonitor : BaseServiceFunctionMonitor<FileIntegrityMonitorModel, FileIntegrityMonitorService>
    {
        public FileIntegrityMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, XPlatformShared.ISenderLogger observer) : base(hostModel, template, startDateTime, observer) { }

        protected override void InitializeService() {
            var fsService = new FileSystemService(Host, cts);
            // A host/template pair with no saved state gives a null previous result here.
            SResultModel previousResult = MonitorsObject.Instance.GetState(Host, Template)?.SResultModel;
            service = new FileIntegrityMonitorService(null, Host, typeModel, previousResult, fsService, this, cts);
            base.InitializeService();
        }
    }
}
