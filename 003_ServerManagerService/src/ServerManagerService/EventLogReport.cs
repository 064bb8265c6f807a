/*
 * Builds an event log report by turning the report settings into a list of repository log ids and
 * then reading those logs. Process is the scheduled path: it reads each log through its own
 * repository and stores the combined, optionally collapsed entries, newest first, in the entries
 * field that the completion action data and IsEmpty use. GetEntries is the interactive path: it
 * reads through the shared log repository, merges the paging figures into one TableReadResponse
 * and builds a single report table. Both paths check for cancellation before each log, and they
 * log a failing log and move on.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogReport : BaseLogReport<EventLogReportModel, CBEventLogEntry>
    {
        public EventLogReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }

        /// <summary>
        /// Null until Process has run; afterwards it holds the final sorted entries handed to the
        /// completion action data.
        /// </summary>
        private CBEventLogEntry[] entries;

        public EventLogReportModel LogTypeReportModel { get => (EventLogReportModel)Model.TypeModel; }

        public TableReadResponse ReadResponse { get; private set; }

        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return new EventLogReportActionData(ExecutableState.Completed, this)
            { Entries = entries };
        }

        /// <summary>
        /// Three sources are concatenated without removing repeats. First come every configured log
        /// on each enabled host of the assigned host tree, using the primary data provider, then
        /// the explicit host and log pairs, then evtx files. For example, two enabled hosts and
        /// three configured logs give six ids before the explicit ones.
        /// </summary>
        public List<RepositoryEventLogId> GetRepositoryLogIds()
        {
            var repositoryLogIds = new List<RepositoryEventLogId>();
            // include all enabled event log from assigned host tree than all event application, system, security which is explicit with all 
            var dataProviderModel = DataProvidersObject.Instance.dat.PrimaryModel;
            var hostModels = HostsObject.Instance.GetAssignedHostTree(Model);
            foreach (var hostModel in hostModels)
            {
                if (hostModel.Enabled)
                {
                    foreach (var logModel in LogTypeReportModel.EventLogItemsReportModel.ItemModels)
                    {
                        repositoryLogIds.Add(new RepositoryEventLogId(dataProviderModel, hostModel.Name, logModel.Name));
                    }
                }
            }
            // include any explicit ones 
            foreach (var logModel in LogTypeReportModel.ExplicitModels.Items)
            {
                // An explicit entry whose data provider cannot be found is dropped silently.
                var dpm = DataProvidersObject.Instance.Get(logModel.DataProviderId, false);
                if (dpm != null)
                {
                    repositoryLogIds.Add(new RepositoryEventLogId(dpm, logModel.Host, logModel.Log));
                }
            }
            // include any evtx file ones
            foreach (var log in LogTypeReportModel.EvtxFilesModel.Items)
            {
                // File entries carry no data provider or host, so the readers use data provider id
                // 0 for them.
                repositoryLogIds.Add(new RepositoryEventLogId(null, null, log));
            }
            return repositoryLogIds;
        }

        public void GetEntries(object sender, EventLogReaderParams readerParams)
        {
            Initialize();
            LogTypeReportModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            var TableReadResponse = new TableReadResponse
            {
                AutoAdvance = readerParams.AutoAdvance,
                Clear = true
            };
            // The response is exposed before any log is read, and State is set to COMPLETE only at
            // the end, so State shows whether the read has finished.
            ReadResponse = TableReadResponse;
            var repositoryLogIds = GetRepositoryLogIds();
            // if auto advance with count greater than 1 then set it off
            if (repositoryLogIds.Count > 1)
            {
                // The change is made on the caller's params object and is not undone, while the
                // response keeps the original AutoAdvance value.
                readerParams.AutoAdvance = false;
            }
            // now set all reader params before calling
            var entries = new List<CBEventLogEntry>();
            var callerFilterModel = readerParams.FilterModel;
            foreach (var log in repositoryLogIds)
            {
                ThrowIfCancellationRequested();
                var dataProviderID = log.DataProviderModel?.Id ?? 0;
                var repositoryLogModel = new LogRepositoryLogModel(dataProviderID, LogTypes.EVENT_LOG, log.Host, log.Log);
                try
                {
                    // remove filter model so repository doesn't filter results
                    var localFilter = callerFilterModel?.Id ?? 0;
                    // The repository is queried without the caller's filter, and the filter is put
                    // back right after, also in the catch block, so the params object leaves this
                    // method with its original filter.
                    readerParams.FilterModel = null;
                    var logRepositoryReadResponse = LogRepositoryObject.Instance.GetEventLogEntries(sender, dataProviderID, log.Host, log.Log, readerParams, true);
                    readerParams.FilterModel = callerFilterModel;
                    //now filter & process
                    if (localFilter > 0)
                    {
                        // The caller's filter is applied locally instead, by adding its id to the
                        // report's filter ids with INCLUDING; AddId is called once per log read.
                        TypeModel.FilterIds.AddId(localFilter);
                        TypeModel.FilterOption = FilterOptionTypes.INCLUDING;
                    }
                    ParseEntries(LogTypeReportModel, logRepositoryReadResponse.Items);
                    // if autoAdvancing then we need to add the entries to local
                    var allEntries = new List<CBEventLogEntry>();
                    ProcessPagedResults(logRepositoryReadResponse.Items, allEntries);
                    // Paging figures are merged across logs: current page, total pages and latest
                    // time take the largest value, entry counts are summed, and the oldest time
                    // takes the smallest. For example, logs with 100 and 40 entries over 5 and 2
                    // pages give 140 entries and 5 pages.
                    if (TableReadResponse.CurrentPage < logRepositoryReadResponse.CurrentPage)
                    {
                        TableReadResponse.CurrentPage = logRepositoryReadResponse.CurrentPage;
                    }
                    TableReadResponse.TotalEntryCount += logRepositoryReadResponse.TotalEntryCount;
                    if (logRepositoryReadResponse.TotalPages > TableReadResponse.TotalPages)
                    {
                        TableReadResponse.TotalPages = logRepositoryReadResponse.TotalPages;
                    }
                    if (logRepositoryReadResponse.PageLatestDT > TableReadResponse.PageLatestDT)
                    {
                        TableReadResponse.PageLatestDT = logRepositoryReadResponse.PageLatestDT;
                    }
                    // Ticks of 0 means no oldest time has been recorded yet, so the first log
                    // always sets it.
                    if (TableReadResponse.PageOldestDT.Ticks == 0 || logRepositoryReadResponse.PageOldestDT < TableReadResponse.PageOldestDT)
                    {
                        TableReadResponse.PageOldestDT = logRepositoryReadResponse.PageOldestDT;
                    }
                    if (LogTypeReportModel.HideDuplicates)
                    {
                        // In this path collapsing only merges repeats within one log; repeats
                        // across logs stay separate.
                        allEntries = RemoveDuplicateItems(allEntries);
                    }
                    foreach (var entry in allEntries)
                    {
                        // Each entry is tagged with the log model (provider id, type, host, log)
                        // it was read from.
                        entry.LogRepositoryLogModel = repositoryLogModel;
                    }
                    entries.AddRange(allEntries);
                }
                catch (Exception e)
                {
                    readerParams.FilterModel = callerFilterModel;
                    // A failed log is logged with its path and skipped, and entries from logs
                    // already read are kept.
                    Log(Level.ERROR, ServerManagerLibrary.Resources.PATH + ": " + log.FullName + "  " + ServerManagerLibrary.Resources.ERROR + ": " + e.Message);
                }
            }
            // The table is built from all gathered entries in the order the logs were read,
            // without re-sorting.
            TableReadResponse.DataTable = DataTableExtensions.CreateReportTableFromRows(Model.Name, LogTypeReportModel.ColumnsModel, LogTypes.EVENT_LOG, entries);
            TableReadResponse.State = LogReaderStates.COMPLETE;
        }

        public override void Process()
        {
            var entries = new List<CBEventLogEntry>();
            LogTypeReportModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            Log(Level.INFO, ServerManagerLibrary.Resources.STARTING + "  " + ServerManagerLibrary.Resources.DATE_RANGE + ": " + LogTypeReportModel.DateCriteriaModel);
            var repositoryLogIds = GetRepositoryLogIds();
            foreach (var log in repositoryLogIds)
            {
                ThrowIfCancellationRequested();
                try
                {
                    // get the template item if it exists for reference columns
                    var templateConsolidationModel = LogRepositoryObject.Instance.GetEventLogConsolidationTemplateItemModel(
                         new LogRepositoryLogModel(log.DataProviderModel?.Id ?? 0, LogTypes.EVENT_LOG, log.Host, log.Log));
                    Log(Level.INFO, ServerManagerLibrary.Resources.REPORT_LOG_REPOSITORY_QUERY + "  " + ServerManagerLibrary.Resources.PATH + ": " + log.FullName);
                    // The repository is created per log, with the report as logger and the
                    // report's cancellation token, and it is disposed when that log is done.
                    using (var repo = EventLogRepositoryFactory.Create(log.Host, log.Log, log.DataProviderModel, this, cts.Token))
                    {
                        if (templateConsolidationModel != null && templateConsolidationModel.Item2 != null)
                        {
                            repo.ColumnModels = templateConsolidationModel.Item2.ColumnsModel.Columns;
                        }
                        // loop through each page of the results; this will filter as we go and concatenate these
                        int orgCount = entries.Count;
                        // The count taken just before this call lets the completion log report
                        // only the entries this repository added.
                        GetEntries(repo, entries);
                        Log(Level.INFO, ServerManagerLibrary.Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE + "  " + ServerManagerLibrary.Resources.HOST + ": " + log.Host + "  " + ServerManagerLibrary.Resources.COUNT + ": " + (entries.Count - orgCount));
                    }
                }
                catch (Exception e)
                {
                    // An error on one log is logged, and the next log is still read.
                    Log(Level.ERROR, e.Message);
                }
            }
            if (LogTypeReportModel.HideDuplicates)
            {
                // Here collapsing runs after all logs are merged, but the key includes host and
                // log, so entries from different logs are never combined.
                entries = RemoveDuplicateItems(entries);
            }
            // The final array is sorted newest first whatever collapse order was used.
            this.entries = entries.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty()
        {
            return entries == null || entries.Length == 0;
        }

        /// <summary>
        /// Entries with the same host, log, source and event id collapse into one. After the sort
        /// by time, GroupBy keeps each group's entries in that order, so the entry kept is the
        /// newest for DESC and the oldest for ASC, and its Count is set to the group size. For
        /// example, matching entries at 10:00, 11:00 and 12:00 give, for DESC, the 12:00 entry with
        /// Count 3.
        /// </summary>
        private List<CBEventLogEntry> RemoveDuplicateItems(List<CBEventLogEntry> entries)
        {
            var results = new List<CBEventLogEntry>();
            var ico = LogTypeReportModel.CollapseOrder;
            switch (ico)
            {
                case CollapseOrderTypes.DESC:
                    foreach (var record in entries.OrderByDescending(i => i.DateTime).GroupBy(i => new { i.Host, i.Log, i.Source, i.EventId }).Select(Record => new { Record.Key, Record }))
                    {
                        foreach (var i in record.Record)
                        {
                            i.Count = record.Record.Count();
                            results.Add(i);
                            break;
                        }
                    }
                    break;
                case CollapseOrderTypes.ASC:
                    foreach (var record in entries.OrderBy(i => i.DateTime).GroupBy(i => new { i.Host, i.Log, i.Source, i.EventId }).Select(Record => new { Record.Key, Record }))
                    {
                        foreach (var i in record.Record)
                        {
                            i.Count = record.Record.Count();
                            results.Add(i);
                            break;
                        }
                    }
                    break;
            }
            return results;
        }
    }
}
