using System.Collections.ObjectModel;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>One table of a table report: a tab of TableReportDocView, named after its table.</summary>
    public class DataTableTabItemViewModel : TabItemViewModel
    {
        public DataTableTabItemViewModel(DataTableEx dataTable)
        {
            DataTable = dataTable;
        }

        public DataTableEx DataTable { get; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        /// <summary>Makes the table's rows into grid rows.</summary>
        public override void Load()
        {
            ItemVMs.Clear();
            foreach (var row in DataTable.Rows)
                ItemVMs.Add(new RowData(row));
        }

        public override string ToString() => DataTable.TableName;
    }
}
