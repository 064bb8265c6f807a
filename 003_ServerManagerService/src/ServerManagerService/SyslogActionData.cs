/*
 * Wraps the Syslog entries that set off a filter action so the action can report them. The
 * constructor hands the filter, its monitor's model and the entries to the base class.
 * GetDataTables lays the entries out as a single table, and GetPriority gives the whole batch one
 * priority taken from its entries.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SyslogActionData : BaseLogActionData<SyslogEntry>
    {
        public SyslogActionData(ExecutableState state, SyslogMonitorFilterImpl filterImpl, FilterActionModel filterActionModel, List<SyslogEntry> entries) : base(state, filterImpl, filterActionModel, filterImpl.Monitor.Model, entries)
        {
            shortMessage = Resources.MONITOR_TRIGGERED;
        }

        /// <summary>
        /// Builds exactly one table titled with the host and "Syslog". With no columns model, or
        /// one holding no columns, it falls back to ten fixed columns filled from each entry's
        /// ToRealTimeMonitorRow. Otherwise the configured columns decide the layout and the row
        /// contents.
        /// </summary>
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            var cModel = filterImpl.GetColumnsModel();
            var dt = new DataTableEx($"{Model.Host} | {"Syslog"}");
            if (cModel == null || cModel.Columns.Items.Count == 0)
            {
                dt.AddColumn(@"LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.RawImage, true);
                dt.AddColumn(@"PRIORITY", Resources.PRIORITY, DataTableDataTypes.String, true);
                dt.AddColumn(@"TIME", Resources.TIME, DataTableDataTypes.DateTime, true);
                dt.AddColumn(@"HOST", Resources.HOST, DataTableDataTypes.String, true);
                dt.AddColumn(@"FACILITY", Resources.FACILITY, DataTableDataTypes.String, true);
                dt.AddColumn(@"APPLICATION", Resources.APPLICATION, DataTableDataTypes.String, true);
                dt.AddColumn(@"PROCESS_ID", Resources.PROCESS_ID, DataTableDataTypes.String, true);
                dt.AddColumn(@"MESSAGE_ID", Resources.MESSAGE_ID, DataTableDataTypes.String, true);
                dt.AddColumn(@"DATA", Resources.DATA, DataTableDataTypes.String, true);
                dt.AddColumn(@"MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, true);
                foreach (var entry in Entries)
                {
                    dt.AddRow(entry.ToRealTimeMonitorRow());
                }
            }
            else
            {
                DataTableExtensions.PopulateTableFromRows<SyslogEntry>(dt, cModel, LogTypes.Syslog, Entries);
            }

            return new[] { dt };
        }

        /// <summary>
        /// Keeps the lowest Priority value among the entries, starting from DEBUG, so an entry
        /// whose value is not below DEBUG never changes the result. A null or empty batch reports
        /// INFORMATIONAL instead. Example: a single entry below DEBUG returns that entry's
        /// priority.
        /// </summary>
        public override EvriVio.Priority GetPriority()
        {
            if (Entries == null || Entries.Length == 0)
            {
                return EvriVio.Priority.INFORMATIONAL;
            }
            var result = EvriVio.Priority.DEBUG;
            foreach (var entry in Entries)
            {
                if (entry.Priority < result)
                {
                    result = entry.Priority;
                }
            }

            return result;
        }
    }
}
