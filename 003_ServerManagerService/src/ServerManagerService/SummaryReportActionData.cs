/*
 * Exposes summary report content as a sorted host list and one data table per group, reading
 * everything from BaseContent cast to SummaryReportContentModel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SummaryReportActionData : ReportActionData
    {
        /// <summary>
        /// Null when BaseContent is not summary content; in that case the members below fall back
        /// to empty true, no hosts and a count of 0.
        /// </summary>
        public SummaryReportContentModel ContentModel => BaseContent as SummaryReportContentModel;

        public SummaryReportActionData(ExecutableState state, ReportModel baseReportModel, ISenderLogger logger, CancellationTokenSource cts)
            : base(state, baseReportModel)
        {
        }

        public bool IsEmpty => ContentModel?.IsEmpty() ?? true;
        /// <summary>
        /// Hosts are sorted and joined with ", ", so {"b", "a"} gives "a, b".
        /// </summary>
        public override string HostsString => string.Join(", ", ContentModel?.GetHosts().OrderBy(i => i) ?? Enumerable.Empty<string>());

        protected override int NumberOfHosts =>
            ContentModel?.GetHosts().Count ?? 0;

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // The cast throws unless the report's type model is a SummaryReportModel.
            var report = (SummaryReportModel)Model.TypeModel;
            var tables = new List<DataTableEx>();
            foreach (var groupListModel in ContentModel.GroupModels)
            {
                // Each group's own table is tagged in place with the report's grouping, under this
                // property key.
                groupListModel.DataTable.SetExtendedProperty(
                    "SummaryReportGroupByTypes", report.GroupBy);
                tables.Add(groupListModel.DataTable);
            }
            return tables.ToArray();
        }
    }
}
