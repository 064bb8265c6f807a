/*
 * Binds SQL Server task templates to SqlServerTaskService for the local host; the base class runs
 * the service and reports the result.
 */
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public class SqlServerTaskController : BaseMonitorController<ServerManagerLibrary.SqlServerTaskModel, ServerManagerWindowsLibrary.SqlServerTaskService>
    {
        public SqlServerTaskController(ConnectionData cd,ServerManagerLibrary.TemplateModel templateModel, ServerManagerLibrary.SqlServerTaskAgentModel typeModel, Logger logger, CancellationTokenSource cts) : base(cd, templateModel, typeModel, logger, cts)
        {
            // The data provider settings are taken from the agent model and passed next to it,
            // together with the cancellation source.
            service = new ServerManagerWindowsLibrary.SqlServerTaskService(null, hostModel, typeModel, typeModel.DataProviderModel, this, cts);
        }

    }
}
