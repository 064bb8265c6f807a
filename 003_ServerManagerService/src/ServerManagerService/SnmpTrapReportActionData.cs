/*
 * Carries a completed SNMP trap report's entries to output as metadata, data tables and template
 * tag replacement, using the report's model for columns, filters and date range.
 */
using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SnmpTrapReportActionData : ReportActionData
    {
        public SnmpTrapReport Report;
        public SnmpTrapReportModel ReportModel;
        /// <summary>
        /// Stays null unless it is set after construction, as CreateCompleteActionData does.
        /// </summary>
        public SnmpTrapEntry[] Entries;

        public SnmpTrapReportActionData(ExecutableState state, SnmpTrapReport report)
            : base(state, report.Model)
        {
            Report = report;
            ReportModel = report.TypeModel;
        }

        public string LogsString => "SNMP Traps";
        /// <summary>
        /// Filter names are looked up again on every read.
        /// </summary>
        public string FilterName => FiltersObject.Instance.GetNames(ReportModel.FilterIds);

        /// <summary>
        /// A new dictionary is built on every read, so the time field is the moment of reading, and
        /// the count is null when Entries is null.
        /// </summary>
        public override Dictionary<string, object> MetaData =>
            new Dictionary<string, object>
            {
                { Resources.REPORT, Model.Name },
                { Resources.TYPE, Model.TypeModel.DisplayType },
                { Resources.HOSTS, base.HostsString },
                { Resources.LOGS, LogsString },
                { Resources.FILTERS, FilterName },
                { Resources.TIME, DateTime.Now.ToString() },
                { Resources.DATE_RANGE, ReportModel.DateCriteriaModel.ToString() },
                { Resources.COUNT, Entries?.Length.ToIntegerString() }
            };

        // Content
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            return DataTableExtensions.CreateTablesFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override IEnumerable<DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            // An empty array yields no audit table at all.
            if (Entries.Length == 0)
                yield break;
            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf)
        {
            return new TextMessageParser(buf).ReplaceTags(this);
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            // Base tags are replaced first, then {LOG}, {FILTER} and {DATE_RANGE}, each at every
            // occurrence and HTML-encoded when isHtml is set.
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            if (buf.Contains("{LOG}"))
                buf = buf.Replace("{LOG}", isHtml ? LogsString.ToHtml(true) : LogsString);
            if (buf.Contains("{FILTER}"))
                buf = buf.Replace("{FILTER}", isHtml ? FilterName.ToHtml(true) : FilterName);
            if (buf.Contains("{DATE_RANGE}"))
                buf = buf.Replace("{DATE_RANGE}",
                    isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml(true) : ReportModel.DateCriteriaModel.ToString());
            return buf;
        }
    }
}
