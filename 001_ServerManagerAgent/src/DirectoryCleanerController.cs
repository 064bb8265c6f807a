/*
 * Binds directory-cleaner templates to the Windows DirectoryCleanerService; the base class runs
 * the service and reports its result to the server.
 */
using ServerManagerLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class DirectoryCleanerController : BaseMonitorController<DirectoryCleanerModel, ServerManagerWindowsLibrary.DirectoryCleanerService>
    {
        public DirectoryCleanerController(ConnectionData cd, TemplateModel templateModel, DirectoryCleanerModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // Each controller creates its own file system service for the local host, tied to the
            // shared cancellation source.
            var fileSystemService = new ServerManagerWindowsLibrary.WindowsFileSystemService(hostModel, cts);

            service = new ServerManagerWindowsLibrary.DirectoryCleanerService(null, hostModel, typeModel, null, fileSystemService, this, cts);
        }
    }
}
