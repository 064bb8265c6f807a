/*
 * Base for reports that read Windows Security event logs. GetRepositoryLogIds gathers the sources:
 * the Security log of each enabled assigned host, the explicit Security logs configured on
 * TypeModel, and .evtx files. Process refreshes the date range, then opens each source as a
 * repository event log, pushes the event-ID and entry-type filters and any consolidation columns
 * onto it, and reads it through GetEntries. Derived reports call base.Initialize first, which
 * creates ad and the user filters, and then set EventIds. ProccessEntry is a merge helper that
 * derived reports can use to fold duplicate entries into one.
 */
using EvriVio;
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService
{
    public abstract class BaseSecurityEventLogReport<T> : BaseLogReport<T, CBEventLogEntry> where T : BaseSecurityEventLogReportModel
    {
        #region Members

        /// <summary>
        /// Created in Initialize; derived Complete methods fill its level, message and tables, and
        /// CreateCompleteActionData returns it.
        /// </summary>
        protected SecurityEventLogReportActionData<T> ad;

        #endregion

        #region Properties

        /// <summary>
        /// Populated by InitializeUserFilters during Initialize; the setter is private, so derived
        /// reports can only read it.
        /// </summary>
        protected List<string> IncludeUsers { get; private set; }

        protected List<string> ExcludeUsers { get; private set; }

        /// <summary>
        /// Null means no ID filter: IsTargetEntry then accepts every entry.
        /// </summary>
        public HashSet<int> EventIds { get; set; }

        /// <summary>
        /// Null is passed through unchanged to each repository log.
        /// </summary>
        public EventLogEntryType? EventLogEntryType { get; set; }

        #endregion

        public BaseSecurityEventLogReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
        }

        /// <summary>
        /// Sources are returned in a fixed order: assigned hosts, then explicit logs, then files.
        /// </summary>
        public List<RepositoryEventLogId> GetRepositoryLogIds()
        {
            List<RepositoryEventLogId> repLogIds = new List<RepositoryEventLogId>();
            // Host-derived sources always use the primary data provider, read once here.
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.dat.PrimaryModel;
            IEnumerable<HostModel> assignedHostModels = HostsObject.Instance.GetAssignedHostTree(Model);
            foreach (HostModel hostModel in assignedHostModels)
            {
                if (!hostModel.Enabled)
                {
                    continue;
                }
                // Host sources are always the Security log, named by the I18NResources constant.
                repLogIds.Add(new RepositoryEventLogId(dataProviderModel, hostModel.Name, I18NResources.EVENT_LOG_SECURITY));
            }
            foreach (LogRepositoryLogModel repEventLogModel in TypeModel.ExplicitModels.Items)
            {
                // Explicit entries for any other log are ignored.
                if (repEventLogModel.Log != I18NResources.EVENT_LOG_SECURITY)
                {
                    continue;
                }
                // A DataProviderId of 0 selects the primary provider; any other ID is looked up,
                // and a source whose provider is not found is skipped.
                if (repEventLogModel.DataProviderId == 0)
                {
                    dataProviderModel = DataProvidersObject.Instance.dat.PrimaryModel;
                }
                else
                {
                    dataProviderModel = DataProvidersObject.Instance.dat.GetItem(repEventLogModel.DataProviderId);
                }
                if (dataProviderModel == null)
                {
                    continue;
                }
                repLogIds.Add(new RepositoryEventLogId(dataProviderModel, repEventLogModel.Host, repEventLogModel.Log));
            }
            foreach (string logsFile in TypeModel.EvtxFilesModel.Items)
            {
                // File sources carry no provider and no host, only the file path as the log name.
                repLogIds.Add(new RepositoryEventLogId((DataProviderModel)null, (string)null, logsFile));
            }
            return repLogIds;
        }

        /// <summary>
        /// ad is built from Model before the user filters so that both exist before any entry is
        /// processed.
        /// </summary>
        protected override void Initialize()
        {
            ad = new SecurityEventLogReportActionData<T>(Model);
            InitializeUserFilters();
        }

        protected override void Initialize(IRepositoryLog<CBEventLogEntry> repLog)
        {
            // Only IRepositoryEventLog instances receive the filters; other log kinds are left
            // untouched.
            IRepositoryEventLog entry = repLog as IRepositoryEventLog;
            if (entry != null)
            {
                entry.EventLogEntryType = EventLogEntryType;
                entry.EventIds = EventIds;
            }
        }

        public override void Process()
        {
            // Recomputes the date range against the current time before any source is queried.
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            Log(Level.INFORMATION, $"{Resources.STARTING}  {Resources.DATE_RANGE}: {TypeModel.DateCriteriaModel}");
            foreach (RepositoryEventLogId repEventLogId in GetRepositoryLogIds())
            {
                // This sits outside the try, so a cancellation escapes Process instead of being
                // logged as a per-source error.
                ThrowIfCancellationRequested();
                try
                {
                    // A source with no provider is looked up with provider ID 0.
                    Tuple<TemplateModel, EventLogConsolidationItemModel> t = LogRepositoryObject.Instance.GetEventLogConsolidationTemplateItemModel(new LogRepositoryLogModel
                        (repEventLogId.DataProviderModel?.Id ?? 0, LogTypes.EVENT_LOG, repEventLogId.Host, repEventLogId.Log));
                    Log(Level.INFORMATION, $"{Resources.REPORT_LOG_REPOSITORY_QUERY}  {Resources.PATH}: {repEventLogId.FullName}");
                    // The log is disposed after each source, and the report's cancellation token
                    // reaches the repository query.
                    using (IRepositoryEventLog repLog = EventLogRepositoryFactory.Create(repEventLogId.Host, repEventLogId.Log, repEventLogId.DataProviderModel, this, cts.Token))
                    {
                        repLog.EventIds = this.EventIds;
                        repLog.EventLogEntryType = this.EventLogEntryType;
                        // Columns are replaced only when a consolidation item is found; otherwise
                        // the log keeps its own defaults.
                        if (t != null && t.Item2 != null)
                        {
                            repLog.ColumnModels = t.Item2.ColumnsModel.Columns;
                        }
                        // Within this method, the list is used only for the count in the
                        // completion log line.
                        List<CBEventLogEntry> entries = new List<CBEventLogEntry>();
                        GetEntries(repLog, entries);
                        Log(Level.INFORMATION, $"{Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE}  {Resources.HOST}: {repEventLogId.Host}  {Resources.COUNT}: {entries.Count}");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one source is logged, and the loop moves on to the next source.
                    Log(Level.ERROR, ex.Message);
                }
            }
        }

        /// <summary>
        /// Keys on E's own equality. Example with incrementCount: the stored item is at 10:00 with
        /// Count 2, and an equal item arrives at 10:05. The old item is removed, the new item gets
        /// Count 3 (the old one is also raised to 3) and is stored. An item at 09:00 would instead
        /// raise the stored Count to 3. A first item has its own Count raised by one.
        /// </summary>
        protected void ProccessEntry<E>(Dictionary<E, E> dictionary, E itm, bool incrementCount) where E : IBaseCBEventLogEntry
        {
            if (!dictionary.ContainsKey(itm))
            {
                if (incrementCount)
                {
                    itm.Entry.Count++;
                }
                dictionary.Add(itm, itm);
            }
            else
            {
                E existingItem = dictionary[itm];
                // A newer item replaces the stored one and takes over its count; an older or
                // equally timed item only raises the stored count, when this merge counts.
                if (existingItem.Entry.DateTime < itm.Entry.DateTime)
                {
                    dictionary.Remove(existingItem);
                    if (incrementCount)
                    {
                        itm.Entry.Count = ++existingItem.Entry.Count;
                    }
                    dictionary.Add(itm, itm);
                }
                else if (incrementCount)
                {
                    existingItem.Entry.Count++;
                }
            }
        }

        protected override bool IsTargetEntry(CBEventLogEntry entry)
        {
            // With no ID set, every entry is a target.
            return EventIds == null || EventIds.Contains(entry.EventId);
        }
    }
}
