/*
 * Prepares a finished text-log report's entries for output. It supplies metadata, data tables and
 * tag replacement in message text. Its host and log lists are rebuilt from the report's repository
 * ids on every access, so each read of HostsString, LogsString or MetaData repeats that lookup.
 */
using System;
using ServerManagerLibrary;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class TextLogReportActionData : ReportActionData
    {
        public TextLogReport Report;

        public TextLogReportModel ReportModel;

        public TextLogEntry[] Entries;

        /// <summary>
        /// ReportModel is taken from the report's TypeModel once at construction. Entries must be
        /// assigned separately before any tables are requested.
        /// </summary>
        public TextLogReportActionData(ExecutableState state, TextLogReport report) : base(state, report.Model)
        {
            Report = report;
            ReportModel = report.TypeModel;
        }

        /// <summary>
        /// Sorts ids by FullHost, keeps distinct values and joins them with commas. Ids for hosts
        /// b, a and a give "a, b".
        /// </summary>
        public override string HostsString =>
            string.Join(", ", (from i in Report.GetRepositoryLogIds().OrderBy(i => i.FullHost)
                select i.FullHost).Distinct().ToArray());

        /// <summary>
        /// Ordered by FullName but projected to Log before Distinct, so a log name shared by
        /// several hosts appears once, at its first position. Names are separated by CRLF.
        /// </summary>
        public string LogsString =>
            string.Join("\r\n", (from i in Report.GetRepositoryLogIds().OrderBy(i => i.FullName)
                select i.Log).Distinct().ToArray());

        public string FilterName => FiltersObject.Instance.GetNames(ReportModel.FilterIds);

        /// <summary>
        /// Unlike the syslog version, TIME and DATE_RANGE are stored as the DateTime and model
        /// objects rather than strings, and the log names go under the FILE key.
        /// </summary>
        public override Dictionary<string, object> MetaData => new Dictionary<string, object> {
            {Resources.REPORT, Model.Name},
            {Resources.TYPE, Model.TypeModel.DisplayType},
            {Resources.HOSTS, HostsString},
            {Resources.FILE, LogsString},
            {Resources.FILTERS, FilterName},
            {Resources.TIME, System.DateTime.Now},
            {Resources.DATE_RANGE, ReportModel.DateCriteriaModel},
            {Resources.COUNT, Entries?.Length.ToIntegerString()}
        };

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // An empty entry array yields no tables instead of an empty one.
            if (Entries.Length == 0)
            {
                yield break;
            }
            DataTableEx dataTable = DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
            // Yields each table that the built DataTableEx produces for the requested format.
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
            // The audit output is the single table built from all entries, with no further
            // splitting.
            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf) =>
            new TextMessageParser(buf).ReplaceTags(this);

        /// <summary>
        /// Runs the base replacement first, then substitutes {LOG}, {FILTER} and {DATE_RANGE},
        /// HTML-encoding each value when isHtml is true; {LOG} receives the CRLF-joined log list.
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
