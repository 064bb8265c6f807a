/*
 * Builds a report of text-log entries gathered from log repositories, along two paths. Process
 * queries each resolved log through a repository object, using column definitions from a matching
 * consolidation template, and keeps the merged entries newest first for CreateCompleteActionData
 * and IsEmpty. GetEntries serves a paged read instead: it queries each log through
 * LogRepositoryObject and merges each log's paging figures into TextLogRepositoryReadResponse. It
 * then finishes with a data table and a Completed state. Both paths refresh the date criteria
 * against the current time first, and a failure on one log is logged before the loop moves on.
 */
#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;
#endregion

namespace ServerManagerService
{
    public class TextLogReport : BaseLogReport<TextLogReportModel, TextLogEntry>
    {
        /// <summary>
        /// Written only by Process, newest first, and null until Process finishes. GetEntries fills
        /// a local of the same name and leaves this field alone.
        /// </summary>
        private TextLogEntry[] entries;

        /// <summary>
        /// Replaced at the start of each GetEntries call, so its counts and page bounds add up
        /// across that call's logs only.
        /// </summary>
        public TableReadResponse TextLogRepositoryReadResponse
        {
            get;
            private set;
        }

        public TextLogReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
            
        }

        public TextLogReportModel LogTypeReportModel
        {
            get
            {
                return (TextLogReportModel)Model.TypeModel;
            }
        }

        /// <summary>
        /// Passes on the entries stored by Process, which are null if Process has not run.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return new TextLogReportActionData(ExecutableState.Completed, this)
            {
                Entries = entries,
            };
        }

        /// <summary>
        /// Gathers ids from two sources: monitored logs on this report's assigned hosts, all under
        /// the primary data provider, and explicitly listed logs, each with its own provider. An
        /// explicit entry whose provider id no longer resolves is skipped. Nothing removes
        /// duplicates, so a log found in both sources is read twice.
        /// </summary>
        public List<RepositoryTextLogId> GetRepositoryLogIds()
        {
            var ids = new List<RepositoryTextLogId>();
            var provider = DataProvidersObject.Instance.dat.PrimaryModel;
            var hostTree = HostsObject.Instance.GetAssignedHostTree(Model);
            var logs = MonitorsObject.Instance.GetRepositoryLogs(provider, hostTree, LogTypes.Text);

            foreach (var log in logs)
                ids.Add(new RepositoryTextLogId(provider, log.Host, log.Log));
            
            foreach (var logRepositoryModel in TypeModel.ExplicitModels.Items)
            {
                var dp = DataProvidersObject.Instance.Get(logRepositoryModel.DataProviderId, false);

                if (dp == null)
                    continue;

                ids.Add(new RepositoryTextLogId(dp, logRepositoryModel.Host, logRepositoryModel.Log));
            }

            return ids;
        }

        public void GetEntries(object sender, TextLogReaderParams readerParams)
        {
            Initialize();

            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);

            var readResponse = new TableReadResponse
            {
                AutoAdvance = readerParams.AutoAdvance,
                Clear = true,
            };

            TextLogRepositoryReadResponse = readResponse;

            var ids = GetRepositoryLogIds();

            // The response above already captured the caller's AutoAdvance, so only the per-log
            // reads see false. The change stays on the caller's readerParams.
            if (ids.Count > 1)
                readerParams.AutoAdvance = false;

            var entries = new List<TextLogEntry>();
            var callerFilterModel = readerParams.FilterModel;

            foreach (var id in ids)
            {
                cts.Token.ThrowIfCancellationRequested();

                var logRepositoryLogModel = new LogRepositoryLogModel(id.DataProviderModel.Id, LogTypes.Text, id.Host, id.Log);

                try
                {
                    // Clears the caller's filter for the repository call and restores it right
                    // after, or in the catch if the call throws. A positive filter id is applied
                    // here instead as an In filter on the report's own FilterIds, once per log
                    // read successfully.
                    var originalId = callerFilterModel?.Id ?? 0;

                    readerParams.FilterModel = null;

                    var response = LogRepositoryObject.Instance.GetTextLogEntries(sender, id.DataProviderModel.Id, id.Host, id.Log, readerParams, true);
                    readerParams.FilterModel = callerFilterModel;

                    if (originalId > 0)
                    {
                        TypeModel.FilterIds.AddId(originalId);
                        TypeModel.FilterOption = FilterOptionTypes.In;
                    }

                    ParseEntries(LogTypeReportModel, response.Items);

                    var tempEntries = new List<TextLogEntry>();

                    ProcessPagedResults(response.Items, tempEntries);

                    // Merges this log's figures: CurrentPage, TotalPages and PageLatestDT keep the
                    // maximum, TotalEntryCount is summed, and PageOldestDT keeps the minimum, with
                    // DateTime.MinValue meaning unset. Example: logs with 120 and 80 entries over
                    // 3 and 2 pages give TotalEntryCount 200 and TotalPages 3.
                    if (this.TextLogRepositoryReadResponse.CurrentPage < response.CurrentPage)
                        this.TextLogRepositoryReadResponse.CurrentPage = response.CurrentPage;

                    this.TextLogRepositoryReadResponse.TotalEntryCount += response.TotalEntryCount;

                    if (response.TotalPages > this.TextLogRepositoryReadResponse.TotalPages)
                        this.TextLogRepositoryReadResponse.TotalPages = response.TotalPages;

                    if (response.PageLatestDT > this.TextLogRepositoryReadResponse.PageLatestDT)
                        this.TextLogRepositoryReadResponse.PageLatestDT = response.PageLatestDT;

                    if (this.TextLogRepositoryReadResponse.PageOldestDT == DateTime.MinValue ||
                        response.PageOldestDT < this.TextLogRepositoryReadResponse.PageOldestDT)
                        this.TextLogRepositoryReadResponse.PageOldestDT = response.PageOldestDT;

                    // Tags each entry with the log it came from, so merged rows still carry their
                    // source.
                    foreach (var entry in tempEntries)
                        entry.LogRepositoryLogModel = logRepositoryLogModel;

                    entries.AddRange(tempEntries);
                }
                catch (Exception ex)
                {
                    readerParams.FilterModel = callerFilterModel;
                    Log(Level.Error, Resources.PATH + ": " + id.FullName + "  " + Resources.ERROR + ": " + ex.Message);
                }
            }
            
            // Reached only if no cancellation was thrown, since that check sits outside the try. A
            // cancelled read leaves State as it was and no table is built.
            TextLogRepositoryReadResponse.DataTable = DataTableExtensions.CreateReportTableFromRows(Model.Name, LogTypeReportModel.ColumnsModel, LogTypes.Text, entries);
            TextLogRepositoryReadResponse.State = LogReaderStates.Completed;
        }

        public override void Process()
        {
            var entries = new List<TextLogEntry>();

            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);

            Log(Level.Debug, string.Format("{0}  {1}: {2}", Resources.STARTING, Resources.DATE_RANGE, TypeModel.DateCriteriaModel));

            var ids = GetRepositoryLogIds();

            foreach (var id in ids)
            {
                // Sits outside the try, so cancellation ends the whole run instead of being logged
                // as one log's error.
                ThrowIfCancellationRequested();

                try
                {
                    var directoryMonitorModel = LogRepositoryObject.Instance.GetLogConsolidationTemplate(null, new LogRepositoryLogModel(id.DataProviderModel.Id, LogTypes.Text, id.Host, id.Log));

                    Log(Level.Debug, Resources.REPORT_LOG_REPOSITORY_QUERY + "  " + Resources.PATH + ": " + id.FullName);

                    using (var repo = TextLogRepositoryFactory.Create(id.Host, id.Log, id.DataProviderModel, this, cts.Token))
                    {
                        #region extract columns from template

                        // Picks the first child item that matches the log. An item with a
                        // non-empty LogicalFileName is matched only on that name, and an item
                        // without one is matched on Name. Example: an item with LogicalFileName
                        // "a" and Name "b" is skipped for log "b". With no template or no match,
                        // ColumnModels keeps whatever the factory set.
                        if (directoryMonitorModel != null)
                        {
                            var parentItemModel = directoryMonitorModel.TypeModel as LogConsolidationModel;

                            if (parentItemModel != null && parentItemModel.TypeModel is TextLogConsolidationModel)
                            {
                                var childItemModels = ((TextLogConsolidationModel)parentItemModel.TypeModel).ItemModels;

                                foreach (var childItemModel in childItemModels)
                                {
                                    if (!string.IsNullOrEmpty(childItemModel.LogicalFileName))
                                    {
                                        if (childItemModel.LogicalFileName != id.Log)
                                            continue;

                                        repo.ColumnModels = childItemModel.ColumnsModel.Columns;
                                        break;
                                    }

                                    if (childItemModel.Name != id.Log)
                                        continue;

                                    repo.ColumnModels = childItemModel.ColumnsModel.Columns;
                                    break;
                                }
                            }
                        }

                        #endregion extract columns from template

                        // Counts before the read so the debug line reports only entries added from
                        // this log.
                        var origCount = entries.Count;

                        GetEntries(repo, entries);

                        Log(Level.Debug, string.Format("{0}  {1}: {2}  {3}: {4}", Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE, Resources.HOST, id.Host, Resources.COUNT, entries.Count - origCount));
                    }
                }
                catch (Exception ex)
                {
                    Log(Level.Error, ex.Message);
                }
            }

            // Sorts the entries from all logs together by DateTime, newest first. A log that
            // failed just adds none.
            this.entries = entries.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty()
        {
            // Treats a report that never ran Process the same as one that found nothing.
            return entries == null || entries.Length == 0;
        }
    }
}
