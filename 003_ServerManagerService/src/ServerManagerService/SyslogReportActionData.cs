/*
 * Carries a finished syslog report's entries into output. It provides a metadata dictionary, data
 * tables, and replacement of the {LOG}, {FILTER} and {DATE_RANGE} tags in message text.
 * SyslogReport.CreateCompleteActionData creates it and sets Entries after construction.
 */
using System;
using ServerManagerLibrary;
using System.Collections.Generic;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SyslogReportActionData : ReportActionData
    {
        public SyslogReport Report;
        public SyslogReportModel ReportModel;
        public SyslogEntry[] Entries;

        /// <summary>
        /// ReportModel is read from the report's TypeModel once here, so later output uses that
        /// model's filters, columns and date range.
        /// </summary>
        public SyslogReportActionData(ExecutableState state, SyslogReport syslogReport) : base(state, syslogReport.Model)
        {
            Report = syslogReport;
            ReportModel = syslogReport.TypeModel;
        }

        /// <summary>
        /// A fixed name, used both for the logs metadata entry and for {LOG}.
        /// </summary>
        public string LogsString => "Syslog";

        /// <summary>
        /// Looked up again on every access from the report's current FilterIds.
        /// </summary>
        public string FilterName => FiltersObject.Instance.GetNames(ReportModel.FilterIds);

        /// <summary>
        /// A new dictionary is built on each read, so TIME is the time of reading, not of
        /// completion. COUNT is null when Entries is null.
        /// </summary>
        public override Dictionary<string, object> MetaData => new Dictionary<string, object> {
            {Resources.REPORT, Model.Name},
            {Resources.TYPE, Model.TypeModel.DisplayType},
            {Resources.HOSTS, HostsString},
            {Resources.LOGS, LogsString},
            {Resources.FILTERS, FilterName},
            {Resources.TIME, System.DateTime.Now.ToString()},
            {Resources.DATE_RANGE, ReportModel.DateCriteriaModel.ToString()},
            {Resources.COUNT, Entries?.Length.ToIntegerString()}
        };

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // An empty entry array yields no tables at all instead of an empty table.
            if (Entries.Length == 0)
            {
                yield break;
            }
            DataTableEx dataTable = DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
            // Yields every table that the DataTableEx's own GetDataTables returns for the
            // requested format; the audit variant below yields the single built table directly.
            foreach (DataTableEx mergedTable in dataTable.GetDataTables(isHtml))
            {
                yield return mergedTable;
            }
        }

        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            if (Entries.Length == 0)
            {
                yield break;
            }
            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf) =>
            new TextMessageParser(buf).ReplaceTags(this);

        /// <summary>
        /// Base tags are replaced first, then the three syslog tags, each HTML-encoded when isHtml
        /// is set. For example, "Source {LOG}" becomes "Source Syslog".
        /// </summary>
        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf.Contains("{LOG}"))
            {
                buf = buf.Replace("{LOG}", isHtml ? LogsString.ToHtml(true) : LogsString);
            }
            if (buf.Contains("{FILTER}"))
            {
                buf = buf.Replace("{FILTER}", isHtml ? FilterName.ToHtml(true) : FilterName);
            }
            if (buf.Contains("{DATE_RANGE}"))
            {
                buf = buf.Replace("{DATE_RANGE}",
                    isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml(true) : ReportModel.DateCriteriaModel.ToString());
            }
            return buf;
        }
    }
}
