/*
 * Binds text log monitor templates to TextLogMonitorService; unlike most controllers, it also
 * gives the service the shared connection and the server reply.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Security.AccessControl;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class TextLogMonitorController : BaseMonitorController<LogMonitorModel, TextLogMonitorService>
    {
        /// <summary>
        /// Uses the base constructor that stores the reply, and passes cd, m and the template on to
        /// the service.
        /// </summary>
        public TextLogMonitorController(ConnectionData cd, HelloResponseModel m, TemplateModel templateModel, LogMonitorModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, m, templateModel, typeModel, logger, cts)
        {
            service = new TextLogMonitorService(cd, null, hostModel, m, templateModel, typeModel, this, cts);


        }

    }
}
