/*
 * Builds an in-memory table from event log entries the caller passes in. The constructor defines
 * nine columns, then walks the entries once and skips each whose level the viewer options turn off
 * (IsShown). Each remaining entry becomes a row in DataTable and, wrapped as RowData, an item in
 * ItemVMs. Filtering happens only at construction, so changing the options later leaves the rows
 * as they are. InitializationComplete runs the base step before calling any OnComplete handler
 * that has been set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EvriVio;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log file opened in the console (File > Open; EvtxPropertiesDocView): a row for each of its entries of the
    /// levels the viewer options show, in the columns of the service's event-log tables.
    /// </summary>
    public class EvtxPropertiesDocViewModel : DocumentViewModel, IComplete, IDataTable
    {
        public EvtxPropertiesDocViewModel(string fileName, IEnumerable<CBEventLogEntry> entries, EventLogViewerOptionsViewModel optionsVM) : base(null)
        {
            FileName = fileName;
            // Each row's value array below lists its nine values in this column order, so adding,
            // removing or moving a column needs the same change there.
            DataTable = new DataTableEx(fileName);
            DataTable.AddColumn(@"LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.RawImage, true);
            DataTable.AddColumn(@"LEVEL", Resources.LEVEL, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"TIME", Resources.TIME, DataTableDataTypes.DateTime, true);
            DataTable.AddColumn(@"HOST", Resources.HOST, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"SOURCE", Resources.SOURCE, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"EVENT", Resources.EVENT_ID, DataTableDataTypes.UInt32, true);
            DataTable.AddColumn(@"CATEGORY", Resources.CATEGORY, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"USER", Resources.USER, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, true);
            foreach (var entry in entries)
            {
                // Entries the options hide are skipped before any row is made, so they appear in
                // neither DataTable nor ItemVMs.
                if (!IsShown(entry.Level, optionsVM))
                    continue;
                // The level fills two columns: the raw value goes to the image column and its name
                // as text goes to the level column.
                var row = new DataRowEx(DataTable, new object[] { entry.Level, entry.Level.ToString(), entry.DateTime, entry.Host, entry.Source, entry.EventIdentifier, entry.Category, entry.User, entry.Message });
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
        }

        public string FileName { get; }

        public DataTableEx DataTable { get; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        public Action OnComplete { get; set; }

        public bool SyncFromState => false;

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            OnComplete?.Invoke();
        }

        /// <summary>Whether the options show entries of the level (an entry of no level counts as information).</summary>
        private static bool IsShown(EventLogEntryType level, EventLogViewerOptionsViewModel optionsVM)
        {
            switch (level)
            {
                // Error and Critical share the Critical option, so an Error entry is dropped when
                // Critical is false even if Warning is true.
                case EventLogEntryType.Error:
                case EventLogEntryType.Critical:
                    return optionsVM.Critical;
                case EventLogEntryType.Warning:
                    return optionsVM.Warning;
                case EventLogEntryType.SuccessAudit:
                    return optionsVM.SuccessAudit;
                case EventLogEntryType.FailureAudit:
                    return optionsVM.FailureAudit;
                default:
                    return optionsVM.Information;
            }
        }

        public override string ToString() => FileName;
    }
}
