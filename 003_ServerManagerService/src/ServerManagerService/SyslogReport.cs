/*
 * Gathers syslog entries from log repositories for a report. GetRepositoryLogIds builds the list
 * of sources: the primary data provider for every assigned host, plus each explicitly configured
 * log whose data provider can be found. Process is the run path: for each source it opens a
 * repository, applies consolidation columns, collects entries and stores them newest first in the
 * entries field. CreateCompleteActionData hands that field on, and IsEmpty checks it. GetEntries
 * is a separate paged read that merges per-source page responses into
 * SyslogRepositoryReadResponse. In both paths a failing source is logged and skipped, so the
 * remaining sources are still read.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;

namespace ServerManagerService
{
    public class SyslogReport : BaseLogReport<SyslogReportModel, SyslogEntry>
    {
        /// <summary>
        /// Holds the merged result of the most recent GetEntries call. It is replaced at the start
        /// of each call and marked GotData only once every source has been tried.
        /// </summary>
        public TableReadResponse SyslogRepositoryReadResponse { get; private set; }

        /// <summary>
        /// Set only at the end of Process; until then it is null, which IsEmpty treats the same as
        /// an empty array.
        /// </summary>
        private SyslogEntry[] entries;

        public SyslogReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) :
            base(reportModel, startDateTime, logger) { }

        /// <summary>
        /// Throws InvalidCastException if the model's TypeModel is not a SyslogReportModel.
        /// </summary>
        public SyslogReportModel LogTypeReportModel => (SyslogReportModel)Model.TypeModel;

        /// <summary>
        /// The result argument is ignored; the action data receives whatever Process left in
        /// entries, which may be null if Process has not run.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result) =>
            new SyslogReportActionData(ExecutableState.Completed, this) { Entries = entries };

        /// <summary>
        /// Duplicates are not removed. Two assigned hosts plus one explicit log with an existing
        /// provider give three ids, even if that explicit log names one of the same hosts.
        /// </summary>
        public List<SyslogRepositoryId> GetRepositoryLogIds()
        {
            List<SyslogRepositoryId> result = new List<SyslogRepositoryId>();
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.dat.PrimaryModel;
            foreach (HostModel hostModel in HostsObject.Instance.GetAssignedHostTree(Model))
            {
                result.Add(new SyslogRepositoryId(dataProviderModel, hostModel.Name));
            }
            foreach (LogRepositoryLogModel logRepositoryLog in TypeModel.ExplicitModels.Items)
            {
                // Explicit logs whose provider lookup returns null are skipped silently instead of
                // failing the whole list.
                DataProviderModel assignedDataProviderModel = DataProvidersObject.Instance.Get(logRepositoryLog.DataProviderId, false);
                if (assignedDataProviderModel != null)
                {
                    result.Add(new SyslogRepositoryId(assignedDataProviderModel, logRepositoryLog.Host));
                }
            }
            return result;
        }

        public void GetEntries(object sender, ReaderParams readerParams)
        {
            // Initialize runs before the date range is refreshed and any repository is read.
            Initialize();

            // Recomputes the date range against the current time, so every call reads a fresh
            // window.
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);

            // The response keeps the caller's original AutoAdvance and Clear = true. The
            // readerParams value may still be changed below for the repository calls.
            TableReadResponse result = new TableReadResponse
            {
                AutoAdvance = readerParams.AutoAdvance,
                Clear = true
            };
            SyslogRepositoryReadResponse = result;

            List<SyslogRepositoryId> logIds = GetRepositoryLogIds();

            // With more than one source, auto-advance is switched off on the parameters sent to
            // each repository, while the merged response still reports the caller's setting.
            if (logIds.Count > 1)
            {
                readerParams.AutoAdvance = false;
            }

            List<SyslogEntry> allList = new List<SyslogEntry>();
            FilterModel callerFilterModel = readerParams.FilterModel;
            foreach (SyslogRepositoryId repositoryId in logIds)
            {
                ThrowIfCancellationRequested();
                LogRepositoryLogModel logRepositoryLog = new LogRepositoryLogModel(repositoryId.DataProviderModel.Id,
                        LogTypes.Syslog, repositoryId.Host, "Syslog");
                try
                {
                    // The caller's filter is removed from readerParams for the repository call and
                    // then restored. A nonzero filter id is instead added to the report's
                    // FilterIds as an Include filter before ParseEntries and ProcessPagedResults
                    // run.
                    uint filterId = callerFilterModel?.Id ?? 0;
                    readerParams.FilterModel = null;
                    SyslogRepositoryReadResponse response = LogRepositoryObject.Instance.GetSyslogEntries(
                        sender, repositoryId.DataProviderModel.Id, repositoryId.Host, readerParams, true);
                    readerParams.FilterModel = callerFilterModel;
                    if (filterId > 0)
                    {
                        TypeModel.FilterIds.AddId(filterId);
                        TypeModel.FilterOption = FilterOptionTypes.Include;
                    }
                    ParseEntries(LogTypeReportModel, response.Items);
                    List<SyslogEntry> entriesCopied = new List<SyslogEntry>();
                    ProcessPagedResults(response.Items, entriesCopied);
                    // Merges page data across sources. CurrentPage, TotalPages and PageLatestDT
                    // take the maximum and TotalEntryCount is summed. For example, source A with 3
                    // pages and 120 entries plus source B with 5 pages and 80 entries gives 5
                    // pages and 200 entries.
                    if (SyslogRepositoryReadResponse.CurrentPage < response.CurrentPage)
                    {
                        SyslogRepositoryReadResponse.CurrentPage = response.CurrentPage;
                    }
                    SyslogRepositoryReadResponse.TotalEntryCount += response.TotalEntryCount;
                    if (response.TotalPages > SyslogRepositoryReadResponse.TotalPages)
                    {
                        SyslogRepositoryReadResponse.TotalPages = response.TotalPages;
                    }
                    if (response.PageLatestDT > SyslogRepositoryReadResponse.PageLatestDT)
                    {
                        SyslogRepositoryReadResponse.PageLatestDT = response.PageLatestDT;
                    }
                    // Zero ticks means no oldest date has been set yet, so the first source's
                    // value is always taken; after that the earliest date wins.
                    if (SyslogRepositoryReadResponse.PageOldestDT.Ticks == 0 ||
                        response.PageOldestDT < SyslogRepositoryReadResponse.PageOldestDT)
                    {
                        SyslogRepositoryReadResponse.PageOldestDT = response.PageOldestDT;
                    }
                    // Tags each copied entry with the log model for its source, so every row can
                    // be traced back to its host.
                    foreach (var entry in entriesCopied)
                    {
                        entry.LogRepositoryLogModel = logRepositoryLog;
                    }
                    allList.AddRange(entriesCopied);
                }
                catch (Exception ex)
                {
                    // Restores the filter here too, because the exception may be thrown while
                    // readerParams.FilterModel is still null.
                    readerParams.FilterModel = callerFilterModel;
                    Log(Level.ERROR, Resources.PATH + ": " + repositoryId.FullName + "  " +
                        Resources.ERROR + ": " + ex.Message);
                }
            }
            // Rows stay in source order, then in each source's returned order; unlike Process,
            // nothing is sorted here.
            SyslogRepositoryReadResponse.DataTable = DataTableExtensions.CreateReportTableFromRows(Model.Name,
                LogTypeReportModel.ColumnsModel, LogTypes.Syslog, allList);
            SyslogRepositoryReadResponse.State = LogReaderStates.GotData;
        }

        public override void Process()
        {
            List<SyslogEntry> allList = new List<SyslogEntry>();

            // The date range is refreshed before it is logged, so the logged range is the one
            // actually queried.
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);

            Log(Level.INFO, Resources.STARTING + "  " + Resources.DATE_RANGE + ": " + TypeModel.DateCriteriaModel);

            List<SyslogRepositoryId> logIds = GetRepositoryLogIds();
            foreach (SyslogRepositoryId repositoryId in logIds)
            {
                ThrowIfCancellationRequested();
                try
                {
                    // Looks up the consolidation template for this host's syslog. Its columns are
                    // applied only when the template's type chain is LogConsolidationModel holding
                    // a SyslogConsolidationModel.
                    TemplateModel templateModel = LogRepositoryObject.Instance.GetLogConsolidationTemplate(null,
                        new LogRepositoryLogModel(repositoryId.DataProviderModel.Id, LogTypes.Syslog,
                        repositoryId.Host, "Syslog"));

                    Log(Level.INFO, Resources.REPORT_LOG_REPOSITORY_QUERY + "  " + Resources.PATH + ": " + repositoryId.FullName);
                    // One repository is opened per source and disposed after its read; the
                    // report's cancellation token is passed to it.
                    using (IRepositorySyslog repository = SyslogRepositoryFactory.Create(
                        repositoryId.Host, repositoryId.DataProviderModel, this, cts.Token))
                    {
                        // apply log consolidation columns to repository
                        if (templateModel?.TypeModel is LogConsolidationModel consolidationModel &&
                            consolidationModel.TypeModel is SyslogConsolidationModel syslogConsolidationModel)
                        {
                            repository.ColumnModels = syslogConsolidationModel.ColumnsModel.Columns;
                        }

                        // Remembering the count before the read lets the log line report only the
                        // entries this source added.
                        int lastCount = allList.Count;
                        GetEntries(repository, allList);
                        Log(Level.INFO, Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE + "  " + Resources.HOST + ": " +
                            repositoryId.Host + "  " + Resources.COUNT + ": " + (allList.Count - lastCount));
                    }
                }
                catch (Exception ex)
                {
                    Log(Level.ERROR, ex.Message);
                }
            }

            // Sorts all sources together by DateTime, newest first.
            entries = allList.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty() => entries == null || entries.Length == 0;
    }
}
