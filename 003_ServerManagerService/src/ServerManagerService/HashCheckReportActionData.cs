/*
 * Turns a hash-check report and its entries into report output: host and log summary strings, a
 * metadata dictionary, per-host-and-log data tables, a single audit table, and text with its tags
 * filled in. The report passed to the constructor supplies the host and log lists and the type
 * model. Entries is assigned separately. GetDataTables and GetAuditDataTables read Entries, so it
 * must be set before either is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public class HashCheckReportActionData : ReportActionData
    {
        public HashCheckReport Report;
        public HashCheckReportModel ReportModel;
        /// <summary>
        /// Not set by the constructor. The caller fills it with the rows that both table methods
        /// read.
        /// </summary>
        public HashCheckEntry[] Entries;

        public HashCheckReportActionData(ExecutableState state, HashCheckReport report)
            : base(state, report.Model)
        {
            Report = report;
            ReportModel = report.TypeModel;
        }

        /// <summary>
        /// Hosts are sorted by FullHost before Distinct, so the joined list is both unique and
        /// alphabetical.
        /// </summary>
        public override string HostsString => string.Join(", ", Report.GetRepositoryLogIds().OrderBy(i => i.FullHost).Select(i => i.FullHost).Distinct().ToArray());
        /// <summary>
        /// Sorting is by FullName but the Log value is selected. Because Distinct keeps first
        /// occurrences, the log order follows FullName rather than the log names themselves.
        /// </summary>
        public string LogsString => string.Join("\r\n", Report.GetRepositoryLogIds().OrderBy(i => i.FullName).Select(i => i.Log).Distinct().ToArray());
        public string FilterName => FiltersObject.Instance.GetNames(ReportModel.FilterIds);

        public override Dictionary<string, object> MetaData
        {
            get
            {
                var dict = new Dictionary<string, object>();
                dict.Add(Resources.REPORT, Model.Name);
                dict.Add(Resources.TYPE, Model.TypeModel.DisplayType);
                dict.Add(Resources.HOSTS, HostsString);
                dict.Add(Resources.LOGS, LogsString);
                dict.Add(Resources.FILTERS, FilterName);
                // Evaluated on every read of MetaData, so each call stamps the current local time.
                dict.Add(Resources.TIME, DateTime.Now);
                dict.Add(Resources.DATE_RANGE, ReportModel.DateCriteriaModel);
                return dict;
            }
        }

        public override IEnumerable<XPlatformShared.Data.DataTableEx> GetDataTables(bool isHtml = false)
        {
            // Tuple compares by value, so all entries sharing a host and log fall into one group.
            // Sorting first fixes both the table order and the row order. For example, entries
            // (A,x), (B,y), (A,x) give table "A | x" with two rows, then "B | y" with one row.
            var groups = Entries.OrderBy(i => i.Host).ThenBy(i => i.Log).GroupBy(i => new Tuple<string, string>(i.Host, i.Log));

            foreach (var group in groups)
            {
                XPlatformShared.Data.DataTableEx table = null;
                foreach (var entry in group)
                {
                    // The table is built lazily from the group's first entry. Every group has at
                    // least one entry, so a non-null table is always yielded.
                    if (table == null)
                    {
                        table = new XPlatformShared.Data.DataTableEx(entry.Host + " | " + entry.Log);
                        foreach (var column in ReportModel.ColumnsModel.Columns.Items)
                        {
                            if (column.Enabled) table.AddColumn(column);
                        }
                    }

                    table.AddRow(entry.ToRow(table));
                }

                yield return table;
            }
        }

        public override IEnumerable<XPlatformShared.Data.DataTableEx> GetAuditDataTables(bool isHtml = false)
        {
            // With no entries, no audit table is produced at all, not even an empty one.
            if (Entries.Length == 0) yield break;
            yield return DataTableExtensions.CreateTableFromRows(Model.Name, ReportModel.ColumnsModel, Entries);
        }

        public override string ReplaceTags(string buf)
        {
            var txt = new TextMessageParser(buf);
            return txt.ReplaceTags(this);
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);

            // The base tags are replaced first. These two are handled only if base left them in
            // place, and they are HTML-encoded when isHtml is set.
            if (buf.Contains("{LOG}"))
                buf = buf.Replace("{LOG}", isHtml ? LogsString.ToHtml(true) : LogsString);

            if (buf.Contains("{DATE_RANGE}"))
                buf = buf.Replace("{DATE_RANGE}", isHtml ? ReportModel.DateCriteriaModel.ToString().ToHtml(true) : ReportModel.DateCriteriaModel.ToString());

            return buf;
        }
    }
}
