/*
 * ExecuteWithResult makes one retention item per log the host has in the primary data provider. It
 * hands Run the factories for that log's repository and archive. Run applies the policy to one log
 * and keeps that log's failure in its item. MoveToArchive copies old entries into the archive
 * within one session. The cut-off dates come once from a single now, so every log uses the same
 * limits. Cancellation ends the whole run, while other exceptions stay in their item.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Applies a log retention policy to the host's logs in the primary log repository (those of
    /// its consolidation templates): with Days, entries older than MaxDays are deleted; with
    /// ArchiveSizeExceedsDays they are moved to the archive, whose entries older than
    /// MaxArchiveDays are deleted when archive truncation is on. One item per log; a log that
    /// fails is an error item and the others go on.
    /// </summary>
    public class RetentionMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Cast in the constructor: a template whose type model is not LogRetentionModel fails at
        /// construction, not at run time.
        /// </summary>
        private readonly LogRetentionModel typeModel;

        public RetentionMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (LogRetentionModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Retention;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var rm = (BaseCollectionResultModel)srm.ResultModel;
            // A FilterId of 0 or less means no filter, and null goes to Truncate.
            var filter = typeModel.FilterId > 0 ? FiltersObject.Instance.dat.GetItem(typeModel.FilterId) : null;
            var now = DateTime.Now;
            // MaxDays 30 gives a cut-off 30 days before now, to the same time of day. Entries
            // older than that are deleted or archived.
            var minDT = now.AddDays(-typeModel.MaxDays);
            var minArchiveDT = now.AddDays(-typeModel.MaxArchiveDays);

            var dpModel = DataProvidersObject.Instance.dat.PrimaryModel;
            // Only logs in the primary data provider are covered; other providers are not
            // truncated here.
            foreach (var log in MonitorsObject.Instance.GetRepositoryLogs(dpModel, new List<HostModel> { Host }))
            {
                ThrowIfCancellationRequested();
                BaseLogRetentionResultModel irm;
                switch (log.LogType)
                {
                    case LogTypes.EventLog:
                        irm = new EventLogRetentionResultModel(log.Log);
                        // The archive is passed as a factory, so it is opened only when the policy
                        // archives.
                        Run(irm, () => EventLogRepositoryFactory.Create(log.Host, log.Log, this, cts.Token), () => EventLogRepositoryFactory.CreateArchive(log.Host, log.Log, this, cts.Token), filter, minDT, minArchiveDT);
                        break;
                    case LogTypes.Syslog:
                        irm = new SyslogRetentionResultModel(log.Log);
                        Run(irm, () => SyslogRepositoryFactory.Create(log.Host, this, cts.Token), () => SyslogRepositoryFactory.CreateArchive(log.Host, this, cts.Token), filter, minDT, minArchiveDT);
                        break;
                    case LogTypes.TextLog:
                        irm = new TextLogRetentionResultModel(log.Log);
                        Run(irm, () => TextLogRepositoryFactory.Create(log.Host, log.Log, this, cts.Token), () => TextLogRepositoryFactory.CreateArchive(log.Host, log.Log, this, cts.Token), filter, minDT, minArchiveDT);
                        break;
                    case LogTypes.GraphAuditLog:
                        irm = new GraphAuditLogRetentionResultModel(log.Log);
                        Run(irm, () => GraphAuditLogRepositoryFactory.Create(log.Host, log.Log, this, cts.Token), () => GraphAuditLogRepositoryFactory.CreateArchive(log.Host, log.Log, this, cts.Token), filter, minDT, minArchiveDT);
                        break;
                    default:
                        // SNMP trap logs are kept by the trap consolidation and are not truncated here.
                        continue;
                }
                // Error items are set too, so every processed log appears in the result.
                rm.Set(irm);
            }

            // An empty collection (a host with no logs) is reported OK instead of getting a state
            // derived from no items.
            if (rm.Count > 0)
            {
                rm.SetState();
            }
            else
            {
                rm.State = ResultState.OK;
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }

        private void Run<T>(BaseLogRetentionResultModel irm, Func<IRepositoryLog<T>> create, Func<IRepositoryLog<T>> createArchive, FilterModel filter, DateTime minDT, DateTime minArchiveDT) where T : BaseEntry
        {
            try
            {
                using (var repository = create())
                {
                    // Archiving comes before the truncate below, so old entries are copied before
                    // they are deleted from the log.
                    if (typeModel.TruncateOption == TruncateOptionTypes.ArchiveSizeExceedsDays)
                    {
                        using (var archive = createArchive())
                        {
                            irm.Archived = MoveToArchive(repository, archive, minDT);
                            if (typeModel.TruncateArchiveEnabled)
                            {
                                // The archive is truncated with its own, usually longer, cut-off
                                // after the new entries are written.
                                irm.ArchiveDeleted = archive.Truncate(filter, minArchiveDT);
                            }
                        }
                    }
                    // Runs under both options; with Days this is the whole policy.
                    irm.Deleted = repository.Truncate(filter, minDT);
                }
                irm.State = ResultState.OK;
                irm.Message = $"{Resources.DELETED}: {irm.Deleted}  {Resources.ARCHIVED}: {irm.Archived}  {Resources.ARCHIVE_DELETED}: {irm.ArchiveDeleted}";
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops all logs; this item's EndTime is then left unset.
                throw;
            }
            catch (Exception ex)
            {
                // Counts already set before the failure stay in the item next to the exception.
                irm.Exception = ex;
                irm.State = ResultState.Error;
            }
            irm.EndTime = DateTime.Now;
        }

        /// <summary>
        /// Copies the entries older than minDT to the archive, in one archive session; the caller
        /// then deletes them from the log.
        /// </summary>
        private long MoveToArchive<T>(IRepositoryLog<T> repository, IRepositoryLog<T> archive, DateTime minDT) where T : BaseEntry
        {
            long moved = 0;
            var oldestDT = repository.GetOldestDateTime();
            // When the oldest entry is at or after the cut-off, there is nothing to move and no
            // read or session is opened.
            if (oldestDT >= minDT)
            {
                return 0;
            }
            repository.Open(oldestDT, minDT);
            try
            {
                archive.StartArchiveSession(oldestDT, minDT);
                T entry;
                while ((entry = repository.GetNext()) != null)
                {
                    ThrowIfCancellationRequested();
                    archive.WriteToSession(entry);
                    moved++;
                }
                // The session is committed only after every entry is written. Cancellation or a
                // write error skips the commit, and the finally still closes the log.
                archive.CommitArchiveSession();
            }
            finally
            {
                repository.Close();
            }
            return moved;
        }
    }
}
