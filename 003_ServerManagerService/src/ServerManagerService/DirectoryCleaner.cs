/*
 * Connects the directory-cleaning monitor to its worker service. When initialization runs, a
 * DirectoryCleanerService is built from a FileSystemService for the host, the shared cancellation
 * source, and the host/template's last stored result, and then base initialization continues.
 */
using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService {
    public class DirectoryCleaner : BaseServiceFunctionMonitor<DirectoryCleanerModel, DirectoryCleanerService> {
        public DirectoryCleaner(HostModel hostModel, TemplateModel template, DateTime startDateTime, XPlatformShared.ISenderLogger observer) : base(hostModel, template, startDateTime, observer) { }

        protected override void InitializeService() {
            var fsService = new FileSystemService(Host, cts);
            // The ?. operator means a host/template pair with no recorded state passes a null
            // previous result to the service.
            SResultModel previousResult = MonitorsObject.Instance.GetState(Host, Template)?.SResultModel;
            service = new DirectoryCleanerService(null, Host, typeModel, previousResult, fsService, this, cts);
            base.InitializeService();
        }
    }
}
