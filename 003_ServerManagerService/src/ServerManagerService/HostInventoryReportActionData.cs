/*
 * Holds the completed host inventory results and renders them as one table whose columns are
 * switched on by the type model's flags. ContentModel is a typed view of BaseContent, which the
 * report sets after construction. IsEmpty, HostsString and NumberOfHosts read the results when
 * they are present and otherwise fall back to the base values. GetDataTables expects the content
 * and its result list to be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class HostInventoryReportActionData : ReportActionData
    {
        readonly HostInventoryReportModel typeModel;

        /// <summary>
        /// The "as" cast yields null if BaseContent is unset or of another type, which the members
        /// below check for.
        /// </summary>
        public HostInventoryReportContentModel ContentModel => BaseContent as HostInventoryReportContentModel;

        public HostInventoryReportActionData(ExecutableState state, ReportModel reportModel)
            : base(state, reportModel)
        {
            typeModel = (HostInventoryReportModel)reportModel.TypeModel;
        }

        /// <summary>
        /// A null content, a null list or a zero count all count as empty, and this is what the
        /// report's drop-empty check uses.
        /// </summary>
        public bool IsEmpty => ContentModel == null || ContentModel.ResultModels == null || ContentModel.ResultModels.Count <= 0;

        public override string HostsString
        {
            get
            {
                if (ContentModel == null)
                    return base.HostsString;

                if (ContentModel.ResultModels == null)
                    return base.HostsString;

                // Distinct comes before OrderBy, so each host name appears once, in alphabetical
                // order.
                var query = ContentModel.ResultModels.Select(i => i.Host.ToString()).Distinct().OrderBy(i => i);
                return string.Join(", ", query.ToArray());
            }
        }

        protected override int NumberOfHosts
        {
            get
            {
                if (ContentModel == null)
                    return base.NumberOfHosts;

                // Counts unique HostId values, so two results for the same host count once. The
                // fallback is used only when the content itself is null.
                var query = ContentModel.ResultModels.Select(i => i.HostId).Distinct();
                return query.Count();
            }
        }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // One table named after the report. Columns are added in this fixed order, only for
            // enabled flags, so the values in each row have to follow the same order and
            // selection.
            var table = new DataTableEx(Model.Name);
            if (typeModel.StatusImage) table.AddColumn("{IMG}", DataTableDataTypes.TYPE_IMAGE);
            if (typeModel.Status) table.AddColumn(Resources.STATUS, DataTableDataTypes.TYPE_STRING);
            if (typeModel.Host) table.AddColumn(Resources.HOST, DataTableDataTypes.TYPE_STRING);
            if (typeModel.OSVersion) table.AddColumn(Resources.HOST_INVENTORY_OS_VERSION, DataTableDataTypes.TYPE_STRING);
            if (typeModel.OSBuildNumber) table.AddColumn(Resources.HOST_INVENTORY_OS_BUILD, DataTableDataTypes.TYPE_STRING);
            if (typeModel.MacAddress) table.AddColumn(Resources.MAC_ADDRESS, DataTableDataTypes.TYPE_STRING);
            if (typeModel.LocalIp) table.AddColumn(Resources.IP_LOCAL, DataTableDataTypes.TYPE_STRING);
            if (typeModel.RemoteIp) table.AddColumn(Resources.IP_REMOTE, DataTableDataTypes.TYPE_STRING);
            if (typeModel.Locale) table.AddColumn(Resources.LOCALE, DataTableDataTypes.TYPE_STRING);
            if (typeModel.Architecture) table.AddColumn(Resources.ARCHITECTURE, DataTableDataTypes.TYPE_STRING);
            if (typeModel.Cores) table.AddColumn(Resources.CORES, DataTableDataTypes.TYPE_INT);
            if (typeModel.ClockSpeed) table.AddColumn(Resources.CLOCK_SPEED, DataTableDataTypes.TYPE_STRING);
            if (typeModel.Memory) table.AddColumn(Resources.MEMORY, DataTableDataTypes.TYPE_STRING);
            if (typeModel.ClientProduct) table.AddColumn(Resources.HOST_INVENTORY_CLIENT_PRODUCT, DataTableDataTypes.TYPE_STRING);
            if (typeModel.ClientVersion) table.AddColumn(Resources.CLIENT_VERSION, DataTableDataTypes.TYPE_STRING);
            if (typeModel.LastConnection) table.AddColumn(Resources.HOST_INVENTORY_LAST_CONNECTED, DataTableDataTypes.TYPE_DATETIME);
            if (typeModel.LastInventory) table.AddColumn(Resources.HOST_INVENTORY_LAST_INVENTORY, DataTableDataTypes.TYPE_DATETIME);
            if (typeModel.Message) table.AddColumn(Resources.MESSAGE, DataTableDataTypes.TYPE_STRING);

            // Rows keep the order of ResultModels. The report sorted those by host text before
            // filtering, so the table lists hosts alphabetically.
            foreach (var resultModel in ContentModel.ResultModels)
            {
                var row = resultModel.ToRow().ToArray();
                table.AddRow(row);
            }

            yield return table;
        }
    }
}
