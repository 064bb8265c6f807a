/*
 * Packages the text log entries a filter matched for an action. It records the monitored file
 * names and presents the entries as one data table named after those files.
 */
using System;
using ServerManagerLibrary;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class TextLogActionData : BaseLogActionData<TextLogEntry>
    {
        private const int MAX_STRING_LENGTH = 300;

        public TextLogActionData(ExecutableState state, TextLogMonitorFilterImpl filterImpl, FilterActionModel filterActionModel, List<TextLogEntry> entries)
            : base(state, filterImpl, filterActionModel, filterImpl.Monitor.Model, entries)
        {
            FileNames = filterImpl.FileNames;
            shortMessage = ServerManagerLibrary.Resources.MONITOR_TRIGGERED;
        }

        /// <summary>
        /// The joined file names are passed through Truncate with MAX_STRING_LENGTH (300) before
        /// serving as the log text and table name.
        /// </summary>
        public override string Log { get => FileNamesString.Truncate(MAX_STRING_LENGTH); }

        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // Without configured columns, the table has a single MESSAGE column with one real-time
            // monitor row per entry; otherwise the filter's column model lays out the rows.
            var columnModel = filterImpl.GetColumnsModel();
            var dataTable = new DataTableEx(Log);
            // default no columns
            if (columnModel == null || columnModel.Columns.Items.Count == 0)
            {
                dataTable.AddColumn("MESSAGE", ServerManagerLibrary.Resources.MESSAGE, DataTableDataTypes.STRING, true);
                foreach (var entry in Entries)
                {
                    dataTable.AddRow(entry.ToRealTimeMonitorRow());
                }
            }
            else
            {
                dataTable.PopulateTableFromRows(columnModel, LogTypes.TEXT_LOG, Entries);
            }
            return new DataTableEx[] { dataTable };
        }

        public string FileNamesString
        {
            get
            {
                // Names are sorted and Distinct removes repeats, so b.log, a.log, a.log gives
                // "a.log, b.log".
                return string.Join(", ", FileNames.OrderBy(i => i).Distinct().ToArray());
            }
        }
    }
}
