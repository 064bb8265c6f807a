/*
 * Builds a report of log entries gathered from log repositories. SiemReport collects repository
 * log ids from the report's assigned host tree and its explicit log list. It queries each id
 * through a repository reader and keeps the merged entries, newest first. SiemReportActionData
 * then turns those entries into data tables, metadata and tag replacements. Process must run
 * before CreateCompleteActionData, because the entries field that Process fills is what the action
 * data receives. A failure on one log is logged, and the remaining logs are still queried.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SiemReportActionData : ReportActionData
    {
        public SiemReport Report;
        public SiemReportModel ReportModel;
        /// <summary>
        /// Assigned by the creator after construction. It must be set before GetDataTables or
        /// GetAuditDataTables runs, because both read its Length directly; MetaData only yields a
        /// null count when it is unset.
        /// </summary>
        public SiemEntry[] Entries;

        public SiemReportActionData(ExecutableState state, SiemReport report) : base(state, report.Model)
        {
            Report = report;
            // The report's type-specific model, which supplies the filter ids, column layout and
            // date criteria used below.
            ReportModel = report.TypeModel;
        }

        public override string HostsString
        {
            get
            {
                // Hosts are sorted by FullHost before Distinct, so each host appears once and in
                // order; logs on hosts B, A, A give "A, B".
                return String.Join(", ", Report.GetRepositoryLogIds().OrderBy(i => i.FullHost).Select(i => i.FullHost).Distinct().ToArray());
            }
        }

        public string LogsString
        {
            get
            {
                // Ids are sorted by FullName but projected to the Log name before Distinct. A log
                // name shared by several hosts therefore appears once, at its first sorted
                // position, with one name per CRLF-separated line.
                return String.Join("\r\n", Report.GetRepositoryLogIds().OrderBy(i => i.FullName).Select(i => i.Log).Distinct().ToArray());
            }
        }

        public string FilterName 
        {
            get
            {
                // Resolves the display names of the filters referenced by the model's FilterIds.
                return FiltersObject.Instance.GetNames(ReportModel.FilterIds);
            }
        }

        public override Dictionary<string, object> MetaData
        {
            get
            {
                // Built anew on every read, so TIME is the moment of reading, and HOSTS and LOGS
                // call GetRepositoryLogIds again each time.
                return new Dictionary<string, object>
                {
                    { Resources.REPORT, Model.Name },
                    { Resources.TYPE, Model.TypeModel.DisplayType },
                    { Resources.HOSTS, HostsString },
                    { Resources.LOGS, LogsString },
                    { Resources.FILTERS, FilterName },
                    { Resources.TIME, DateTime.Now },
                    { Resources.DATE_RANGE, ReportModel.DateCriteriaModel },
                    { Resources.COUNT, Entries?.Length.ToIntegerString() }
                };
            }
        }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // With no entries, no table is produced at all rather than an empty one.
            if (Entries.Length == 0)
            {
                yield break;
            }
            // One table is built from the configured columns and the entries; its own
            // GetDataTables then yields the output tables for the HTML or plain form.
            DataTableEx dtt = DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
            foreach (DataTableEx dt in dtt.GetDataTables(isHtml))
            {
                yield return dt;
            }
        }

        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            if (Entries.Length == 0)
            {
                yield break;
            }
            // The audit form yields the single built table as is, without passing it through its
            // GetDataTables.
            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf)
        {
            // The TextMessageParser receives this object as the source for tag values.
            return new TextMessageParser(buf).ReplaceTags(this);
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            // Base tags are replaced first, then the two tags specific to this report. In HTML the
            // multi-line log list and the date range go through ToHtml(true).
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf.Contains("{LOG}"))
            {
                buf = buf.Replace("{LOG}", isHtml ? LogsString.ToHtml(true) : LogsString);
            }
            if (buf.Contains("{DATE_RANGE}"))
            {
                buf = buf.Replace("{DATE_RANGE}", (isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml(true) : ReportModel.DateCriteriaModel.ToString()));
            }
            return buf;
        }
    }

    public class SiemReport : BaseLogReport<SiemReportModel, SiemEntry>
    {
        /// <summary>
        /// Filled only at the end of Process, sorted newest first. It stays null until then, and
        /// IsEmpty counts null as empty.
        /// </summary>
        SiemEntry[] entries;

        public SiemReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger)
            : base(reportModel, startDateTime, logger)
        {
        }

        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            // The collected entries are passed over directly. The non-HTML tables are built at
            // once into a TableReportContentModel that becomes the BaseContent.
            SiemReportActionData ad = new SiemReportActionData(ExecutableState.Completed, this)
            {
                Entries = entries,
                Level = Level.Info,
            };
            TableReportContentModel trcm = new TableReportContentModel();
            trcm.DataTables.AddRange(ad.GetDataTables(false));
            ad.BaseContent = trcm;
            return ad;
        }

        public List<GenericRepositoryId> GetRepositoryLogIds()
        {
            // Combines two sources. The first is the primary provider's repository logs for the
            // report's assigned host tree. The second is the type model's explicit logs, each
            // resolved through its own data provider. There is no deduplication, so a log found
            // both ways is returned twice.
            List<GenericRepositoryId> Generics = new List<GenericRepositoryId>();
            DataProviderModel PrimaryModel = DataProvidersObject.Instance.dat.PrimaryModel;

            // hosts --> hosttrees
            List<HostModel> HostTreesWithChildren = HostsObject.Instance.GetAssignedHostTree(Model);
            foreach (LogRepositoryLogModel i in MonitorsObject.Instance.GetRepositoryLogs(PrimaryModel, HostTreesWithChildren))
            {
                GenericRepositoryId sid = new GenericRepositoryId(PrimaryModel, i.Host, i.Log, i.LogType);
                Generics.Add(sid);
            }

            // add explicit (TypeModel.ExplicitModels)
            foreach (LogRepositoryLogModel i in TypeModel.ExplicitModels.Items)
            {
                DataProviderModel dpm = DataProvidersObject.Instance.Get(i.DataProviderId, false);
                // Explicit logs whose data provider lookup returns null are skipped.
                if (dpm != null)
                {
                    GenericRepositoryId sid = new GenericRepositoryId(dpm, i.Host, i.Log, i.LogType);
                    Generics.Add(sid);
                }
            }

            return Generics;
        }

        public override void Process()
        {
            // fields
            List<SiemEntry> ses = new List<SiemEntry>();

            // set date times
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            // The date criteria were resolved against the current time just before this, so the
            // logged range belongs to this run.
            Log(Level.Info, $"{Resources.STARTING}  {Resources.DATE_RANGE}: {TypeModel.DateCriteriaModel}");

            // generics
            foreach (GenericRepositoryId id in GetRepositoryLogIds())
            {
                // Sits outside the try, so a cancellation raised here leaves Process instead of
                // being swallowed by the per-log catch.
                ThrowIfCancellationRequested();
                try
                {
                    // templates columns must map to report columns.
                    ListModel<ColumnModel> configColumns = null;
                    // Picks the column definitions from the consolidation template that matches
                    // the log type. File, Twitter and VmwareEventLog share the text-log lookup. An
                    // unlisted type or a missing template leaves configColumns null. A provider id
                    // of 0 is used when the id has no data provider model.
                    switch (id.LogType)
                    {
                        case LogTypes.EventLog:
                            Tuple<TemplateModel, EventLogConsolidationItemModel> t1 = LogRepositoryObject.Instance.GetEventLogConsolidationTemplateItemModel(new LogRepositoryLogModel(id.DataProviderModel?.Id ?? 0, id.LogType, id.Host, id.Log));
                            if (t1 != null && t1.Item2 != null)
                            {
                                configColumns = t1.Item2.ColumnsModel.Columns;
                            }
                            break;
                        case LogTypes.GraphAudit:
                            Tuple<TemplateModel, GraphAuditLogConsolidationItemModel> t5 = LogRepositoryObject.Instance.GetGraphAuditLogConsolidationTemplateItemModel(new LogRepositoryLogModel(id.DataProviderModel?.Id ?? 0, id.LogType, id.Host, id.Log));
                            if (t5 != null && t5.Item2 != null)
                            {
                                configColumns = t5.Item2.ColumnsModel.Columns;
                            }
                            break;
                        case LogTypes.Syslog:
                            Tuple<TemplateModel, SyslogConsolidationModel> t2 = LogRepositoryObject.Instance.GetSyslogConsolidationTemplateItemModel(new LogRepositoryLogModel(id.DataProviderModel?.Id ?? 0, id.LogType, id.Host, id.Log));
                            if (t2 != null && t2.Item2 != null)
                            {
                                configColumns = t2.Item2.ColumnsModel.Columns;
                            }
                            break;
                        case LogTypes.File:
                        case LogTypes.Twitter:
                        case LogTypes.VmwareEventLog:
                            Tuple<TemplateModel, TextLogConsolidationItemModel> t3 = LogRepositoryObject.Instance.GetTextLogConsolidationTemplateItemModel(new LogRepositoryLogModel(id.DataProviderModel?.Id ?? 0, id.LogType, id.Host, id.Log));
                            if (t3 != null && t3.Item2 != null)
                            {
                                configColumns = t3.Item2.ColumnsModel.Columns;
                            }
                            break;
                    }

                    Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY}  {Resources.PATH}: {id}");
                    // The reader is disposed after each log, and the cancellation token is passed
                    // in so that a cancel can reach the running query.
                    using (IRepositoryLog<SiemEntry> cvs = GenericRepositoryFactory.Create(id.Host, id.Log, id.LogType, id.DataProviderModel, this, cts.Token))
                    {

                        // columns
                        cvs.ColumnModels = configColumns;

                        // entries
                        List<SiemEntry> entries = new List<SiemEntry>();
                        // Each log reads into its own list so that its count can be logged before
                        // the list is merged into the overall results.
                        GetEntries(cvs, entries);
                        ses.AddRange(entries);

                        Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE}  {Resources.HOST}: {id.Host}  {Resources.LOG}: {id.Log}  {Resources.COUNT}: {entries.Count}");
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; this log contributes nothing and the loop moves
                    // on, so the report may hold partial results.
                    Log(Level.Error, ex.Message);
                }
            }

            // order
            entries = ses.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty()
        {
            // Both a run that never completed Process (null) and one that found nothing (length 0)
            // are empty.
            return entries == null || entries.Length == 0;
        }
    }
}
