/*
 * Builds a graph audit log report from the repository logs named in the report's explicit items.
 * It can run either as one interactive paged read or as a full batch run. GetRepositoryLogIds
 * resolves each item to its data provider, and both GetEntries and Process walk that list; when
 * one log fails, they record the error and go on to the next. GetEntries merges each log's paging
 * figures into ReadResponse and then builds its table. Process gathers every entry into the
 * entries field, newest first, and CreateCompleteActionData hands that array to
 * GraphAuditLogReportActionData for metadata, tag text and table output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared;
using XPlatformShared.Data;
using ServerManagerLibrary;
using System.Linq;
using ServerManagerWindowsLibrary.LogRepository;
using System.Net.NetworkInformation;

namespace ServerManagerService {
    public class GraphAuditLogReport : BaseLogReport<GraphAuditLogReportModel, GraphAuditLogEntry> {
        /// <summary>
        /// Replaced on each GetEntries call; null before the first one.
        /// </summary>
        public TableReadResponse ReadResponse { get; private set; }
        /// <summary>
        /// Result of the last Process run, sorted newest first; null until a run completes, which
        /// IsEmpty treats as empty.
        /// </summary>
        private GraphAuditLogEntry[] entries;
        public GraphAuditLogReport(ReportModel reportModel, DateTime startDateTime, 
            ISenderLogger logger) : base(reportModel, startDateTime, logger) { }
        
        /// <summary>
        /// Casts the report's type model, so the report must have been created with a
        /// GraphAuditLogReportModel or this getter throws.
        /// </summary>
        public GraphAuditLogReportModel LogTypeReportModel {
            get { return (GraphAuditLogReportModel)Model.TypeModel; }
        }

        public override ActionData CreateCompleteActionData(SResultModel result) {
            return new GraphAuditLogReportActionData(ExecutableState.Completed, this) {
                Entries = this.entries
            };
        }

        public List<RepositoryGraphAuditLogId> GetRepositoryLogIds() {
            var result = new List<RepositoryGraphAuditLogId>();
            // An explicit item whose data provider id no longer resolves is skipped without a
            // message, so the result can be shorter than the item list.
            foreach (var item in LogTypeReportModel.ExplicitModels.Items) {
                var dataProviderModel = DataProvidersObject.Instance.Get(item.DataProviderId, false);
                if(dataProviderModel != null) {
                    result.Add(new RepositoryGraphAuditLogId(dataProviderModel, item.Host, item.Log));
                }
            }
            return result;            
        }

        public void GetEntries(object sender, GraphAuditLogReaderParams readerParams) {
            Initialize();
            LogTypeReportModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            // ** initialize the ReadResponse. Do this before time intensive query and fetching of repositoryLogs due to controller needing initial state of response model or it will return empty response
            ReadResponse = new TableReadResponse { AutoAdvance = readerParams.AutoAdvance, Clear = true };
            var entries = new List<GraphAuditLogEntry>();
            var repositoryLogIds = GetRepositoryLogIds();
            if (repositoryLogIds.Count > 1) {
                // paging not support for multiple logs because full results need to be sorted
                readerParams.AutoAdvance = false;
            }
            // queries
            var type = GraphAuditLogTypes.None;
            foreach (var repositoryLog in repositoryLogIds) {
                // Checked before each log and outside the try, so cancellation ends the loop
                // instead of being logged as a per-log error.
                ThrowIfCancellationRequested();
                var repositoryLogModel = new LogRepositoryLogModel(
                    dataProviderId: repositoryLog.DataProviderModel.Id,
                    logType: LogTypes.GraphAuditLog,
                    host: repositoryLog.Host, log: repositoryLog.Log);
                try {
                    if (type == GraphAuditLogTypes.None) {
                        type = repositoryLog.Type;
                    }

                    var res = LogRepositoryObject.Instance.GetGraphAuditLogEntries(
                        sender, repositoryLog.DataProviderModel.Id, repositoryLog.Host, repositoryLog.Log,
                        readerParams);

                    // The repository page is parsed against the report model and then passed
                    // through ProcessPagedResults into a fresh list, so only this log's rows are
                    // tagged below.
                    ParseEntries(LogTypeReportModel, res.Items);
                    var results = new List<GraphAuditLogEntry>();
                    ProcessPagedResults(res.Items, results);
                    // Paging figures from several logs are merged: CurrentPage, TotalPages and
                    // PageLatestDT take the maximum, TotalEntryCount is summed and PageOldestDT
                    // takes the minimum. For example, logs with 3 and 5 pages and 100 and 40
                    // entries give TotalPages 5 and TotalEntryCount 140.
                    if (ReadResponse.CurrentPage < res.CurrentPage) {
                        ReadResponse.CurrentPage = res.CurrentPage;
                    }
                    ReadResponse.TotalEntryCount += res.TotalEntryCount;
                    if (res.TotalPages > ReadResponse.TotalPages) {
                        ReadResponse.TotalPages = res.TotalPages;
                    }
                    if (res.PageLatestDT > ReadResponse.PageLatestDT) {
                        ReadResponse.PageLatestDT = res.PageLatestDT;
                    }
                    // Zero Ticks marks PageOldestDT as not yet set, so the first log's oldest time
                    // is always taken.
                    if (ReadResponse.PageOldestDT.Ticks == 0 || res.PageOldestDT < ReadResponse.PageOldestDT) {
                        ReadResponse.PageOldestDT = res.PageOldestDT;
                    }

                    // Each row records which repository log it came from.
                    foreach (var item in results) {
                        item.LogRepositoryLogModel = repositoryLogModel;
                    }
                    entries.AddRange(results);
                } catch (Exception ex) {
                    // A failing log is logged with its full name and skipped, and rows already
                    // gathered from other logs are kept.
                    Log(Level.Error, Resources.PATH + ": " + repositoryLog.FullName + "  " + Resources.ERROR + ": " + ex.Message);
                }
            }

            // The table is built even when no log returned rows, and State becomes Success
            // regardless of per-log errors.
            ReadResponse.DataTable = DataTableExtensions.CreateReportTableFromRows<GraphAuditLogEntry>(Model.Name,
                LogTypeReportModel.ColumnsModel, LogTypes.GraphAuditLog, entries);
            ReadResponse.State = LogReaderStates.Success;
        }

        public override void Process() {
            var entries = new List<GraphAuditLogEntry>();
            LogTypeReportModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            Log(Level.Info, $"{Resources.STARTING}  {Resources.DATE_RANGE}: {LogTypeReportModel.DateCriteriaModel}");
            foreach (var repositoryLog in GetRepositoryLogIds()) {
                ThrowIfCancellationRequested();
                // The consolidation template lookup runs outside the try, so an exception there is
                // not caught per log and ends Process.
                var consolidationItemModel = LogRepositoryObject.Instance.GetGraphAuditLogConsolidationTemplateItemModel(
                    new LogRepositoryLogModel(
                    dataProviderId: repositoryLog.DataProviderModel.Id,
                    logType: LogTypes.GraphAuditLog,
                    host: repositoryLog.Host, log: repositoryLog.Log));
                try {
                    Log(Level.Info, Resources.REPORT_LOG_REPOSITORY_QUERY + "  " + Resources.PATH + ": " + repositoryLog.FullName);
                    using (IRepositoryGraphAuditLog repository = GraphAuditLogRepositoryFactory.Create(
                        repositoryLog.Host, repositoryLog.Log, repositoryLog.DataProviderModel, this, cts.Token)) {
                        // When the template has a second item, its columns set what the repository
                        // reads; otherwise ColumnModels is left unset.
                        if (consolidationItemModel != null && consolidationItemModel.Item2 != null) {
                            repository.ColumnModels = consolidationItemModel.Item2.ColumnsModel.Columns;
                        }

                        // The count logged is the difference, e.g. 120 entries before and 150
                        // after logs 30 for this host.
                        var origCount = entries.Count;
                        GetEntries(repository, entries);
                        Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE}  {Resources.HOST}: {repositoryLog.Host}  {Resources.COUNT}: {entries.Count - origCount}");
                    }
                } catch (Exception e) {
                    Log(Level.Error, e.Message);
                }
            }
            // The field is replaced only after every log is read, so a cancelled run leaves the
            // previous result in place.
            this.entries = entries.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty() {
            return entries == null || entries.Length == 0;
        }
    }

    /// <summary>
    /// Carries a completed report's entries and model to output: metadata, tag text and data
    /// tables.
    /// </summary>
    public class GraphAuditLogReportActionData : ReportActionData {
        public GraphAuditLogReport GraphAuditLogReport;
        public GraphAuditLogReportModel ReportModel;
        public GraphAuditLogEntry[] Entries;

        public GraphAuditLogReportActionData(ExecutableState state, GraphAuditLogReport report) : base(state, report.Model ) {
            this.GraphAuditLogReport = report;
            this.ReportModel = report.LogTypeReportModel;
        }

        public string LogsString {
            get {
                // Sorted by log name and then de-duplicated, e.g. logs B, A, A give "A, B".
                var result = GraphAuditLogReport.GetRepositoryLogIds().OrderBy(i => i.Log).Select(i => i.Log).Distinct().ToArray();
                return String.Join(", ", result);
            }
        }

        /// <summary>
        /// Only the first explicit item's log decides the type; None when there are no items.
        /// </summary>
        public GraphAuditLogTypes Type {
            get {
                foreach (var model in ReportModel.ExplicitModels.Items) {
                    return GraphAuditLogTypeHelper.Get(model.Log);
                }

                return GraphAuditLogTypes.None;
            }
        }

        public string FilterName {
            get { return FiltersObject.Instance.GetNames(ReportModel.FilterIds); }
        }

        /// <summary>
        /// Count is null when Entries was never set, and the time is taken anew on each read.
        /// </summary>
        public override Dictionary<string, object> MetaData {
            get {
                return new Dictionary<string, object>() {
                    { Resources.REPORT, Model.Name },
                    { Resources.TYPE, Model.TypeModel.DisplayType },
                    { Resources.HOSTS, HostsString },
                    { Resources.LOGS, LogsString },
                    {Resources.FILTERS, FilterName},
                    { Resources.TIME, DateTime.Now},
                    { Resources.DATE_RANGE, ReportModel.DateCriteriaModel.ToString()},
                    { Resources.COUNT, Entries?.Length.ToIntegerString() }
                };
            }
        }

        /// <summary>
        /// Yields nothing for an empty entry array; otherwise the one built table is passed through
        /// its own GetDataTables, which may yield several tables.
        /// </summary>
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false) {
            if (Entries.Length == 0) {
                yield break;
            }

            var dataTable = DataTableExtensions.CreateTableFromRows<GraphAuditLogEntry>(Model.Name,
                ReportModel.ColumnsModel, Entries);
            foreach (var table in dataTable.GetDataTables(isHtml)) {
                yield return table;
            }                    
        }

        /// <summary>
        /// Unlike GetDataTables, this yields the built table whole, without passing it through the
        /// table's own GetDataTables.
        /// </summary>
        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false) {
            if (Entries.Length == 0) {
                yield break;
            }

            yield return DataTableExtensions.CreateTableFromRows<GraphAuditLogEntry>(Model.Name,
                ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf) {
            TextMessageParser parser = new TextMessageParser(buf);
            return parser.ReplaceTags(this);
        }
        /// <summary>
        /// Base tags are replaced first, then {LOG}, {FILTER} and {DATE_RANGE}, each in its ToHtml
        /// form when isHtml is set.
        /// </summary>
        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml) {
            var result = base.ReplaceTags(buf, iterateItems, isHtml);
            if (result.Contains("{LOG}")) {
                result = result.Replace("{LOG}", isHtml ? LogsString.ToHtml() : LogsString);
            }
            if (result.Contains("{FILTER}")) {
                result = result.Replace("{FILTER}", isHtml ? FilterName.ToHtml() : FilterName);
            }
            if (result.Contains("{DATE_RANGE}")) {
                result = result.Replace("{DATE_RANGE}", isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml() : ReportModel.DateCriteriaModel.ToString());
            }
            return result;
        }
    }
}
