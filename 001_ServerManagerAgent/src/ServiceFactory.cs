/*
 * Picks the controller for a template by the runtime type of its TypeModel and returns it as an
 * IExecuteAsync. Log consolidation and log monitor models are first split by LogType, and their
 * EventLogs case also needs a matching inner event-log model. Backup models need an inner
 * EventLogBackupModel. Each other recognized action model maps straight to one controller.
 * Anything unmatched yields null, so callers must check the result before running it.
 */
using ServerManagerLibrary;
using System.Threading;
using XPlatformShared;

namespace ServerManagerAgent
{
    public static class ServiceFactory
    {
		/// <summary>
		/// Only the log consolidation, log monitor and backup controllers receive m; the action
		/// controllers are built without it. The same logger and CancellationTokenSource go to
		/// whichever controller is created.
		/// </summary>
		public static IExecuteAsync CreateService(ConnectionData cd, HelloResponseModel m, TemplateModel t, Logger logger, CancellationTokenSource cts)
		{
			if (t.TypeModel is LogConsolidationModel slcm)
			{
				switch (slcm.LogType)
				{
					case LogTypes.EventLogs:
						// If the inner model is not an EventLogConsolidationModel, break leaves
						// the switch and control moves on to the checks below instead of
						// returning.
						if (slcm.TypeModel is EventLogConsolidationModel slcmelcm)
							return new EventLogsController(cd, m, t, slcmelcm, logger, cts);
						break;
					case LogTypes.TextLogs:
					// All three text-log variants build the same controller, which is handed the
					// whole model, LogType included.
					case LogTypes.TextLogsWatcher:
					case LogTypes.TextLogsPs:
						return new TextLogConsolidationController(cd, m, t, slcm, logger, cts);
				}
			}
			else if (t.TypeModel is LogMonitorModel lmm)
			{
				// Mirrors the consolidation switch above, but builds monitor controllers instead.
				switch (lmm.LogType)
				{
					case LogTypes.EventLogs:
						if (lmm.TypeModel is EventLogMonitorModel elmm)
							return new EventLogsMonitorController(cd, m, t, elmm, logger, cts);
						break;
					case LogTypes.TextLogs:
					case LogTypes.TextLogsWatcher:
					case LogTypes.TextLogsPs:
						return new TextLogMonitorController(cd, m, t, lmm, logger, cts);
				}
			}
			// This is a separate if rather than an else, so it is also reached after a break in
			// either switch above.
			if (t.TypeModel is LogBackupModel lbm && lbm.TypeModel is EventLogBackupModel elbm)
				return new EvtxLogsController(cd, m, t, elbm, logger, cts);

			//actions
			if (t.TypeModel is CpuMonitorModel cmp)
				return new CpuController(cd, t, cmp, logger, cts);
			else if (t.TypeModel is MemoryMonitorModel mmp)
				return new MemoryController(cd, t, mmp, logger, cts);
			else if (t.TypeModel is DiskSpaceMonitorModel dsmp)
				return new DiskSpaceController(cd, t, dsmp, logger, cts);
			else if (t.TypeModel is ProcessMonitorModel pmp)
				return new ProcessController(cd, t, pmp, logger, cts);
			else if (t.TypeModel is ServiceMonitorModel smp)
				return new ServiceController(cd, t, smp, logger, cts);
			else if (t.TypeModel is RegistryMonitorModel rmp)
				return new RegistryController(cd, t, rmp, logger, cts);
			else if (t.TypeModel is DeleteTempFilesModel dtfm)
				return new DeleteTempFilesController(cd, t, dtfm, logger, cts);
			else if (t.TypeModel is PerformanceCounterMonitorModel pcmp)
				return new PerformanceCounterController(cd, t, pcmp, logger, cts);
			else if (t.TypeModel is PowerShellMonitorModel psmp)
				return new PowerShellController(cd, t, psmp, logger, cts);
			else if (t.TypeModel is TcpPortMonitorModel tpmp)
				return new TcpPortController(cd, t, tpmp, logger, cts);
			else if (t.TypeModel is SqlServerTaskAgentModel stm)
				return new SqlServerTaskController(cd, t, stm, logger, cts);
			else if (t.TypeModel is FileIntegrityMonitorAgentModel fim)
				return new FileIntegrityController(cd, t, fim, logger, cts);
			else if (t.TypeModel is DirectorySizeMonitorAgentModel dsm)
				return new DirectorySizeController(cd, t, dsm, logger, cts);
			else if (t.TypeModel is DirectoryCleanerModel dc)
				return new DirectoryCleanerController(cd, t, dc, logger, cts);
			else if (t.TypeModel is FileMonitorAgentModel fmam)
				return new FileController(cd, t, fmam, logger, cts);

			// Reached when no branch matches, including a null TypeModel, because an is-pattern
			// never matches null.
			return null;
		}
    }
}
