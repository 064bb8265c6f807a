/*
 * Binds text log consolidation templates to TextLogConsolidationService; unlike most controllers,
 * it also gives the service the shared connection and the server reply.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class TextLogConsolidationController : BaseMonitorController<LogConsolidationModel, TextLogConsolidationService>
    {
        /// <summary>
        /// Uses the base constructor that stores the reply, and hands cd, m and the template to the
        /// service.
        /// </summary>
        public TextLogConsolidationController(ConnectionData cd, HelloResponseModel m, TemplateModel templateModel, LogConsolidationModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, m, templateModel, typeModel, logger, cts)
        {
            service = new TextLogConsolidationService(cd, null, hostModel, m, templateModel, typeModel, this, cts);


        }

    }
}
