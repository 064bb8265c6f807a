using ServerManagerLibrary;
using System;
using System.Windows;

namespace ServerManager
{
    public partial class GroupByDataGridContainerView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds grid columns from the view model's data table once the inner grid has loaded and
        /// the model reports completion.
        /// </summary>
        public GroupByDataGridContainerView()
        {
            InitializeComponent();
            dataGrid.Loaded += DataGrid_Loaded;
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the model is wired and initialized only once, even if the grid
            // loads again.
            dataGrid.Loaded -= DataGrid_Loaded;

            try
            {
                {
                    // Each block returns early, so a DataContext that is not IComplete never
                    // reaches InitializationComplete either.
                    var model = DataContext as IComplete;
                    if (model == null) return;
                    // The callback is set before InitializationComplete, so a model that completes
                    // during initialization can already call back.
                    model.OnComplete = OnComplete;
                }

                {
                    var baseModel = DataContext as BaseViewModel;
                    if (baseModel == null) return;
                    baseModel.InitializationComplete();
                }
            }
            catch (Exception x)
            {
                Commands.DisplayException(x);
            }
        }

        private void DataGridColumnHeader_LayoutUpdated(object sender, EventArgs e)
        {
            // Detaches from the first column header so the grid is told its columns loaded just
            // once per rebuild.
            var header = UIUtil.FindFirstChild<System.Windows.Controls.Primitives.DataGridColumnHeader>(dataGrid);
            if (header != null)
                header.LayoutUpdated -= DataGridColumnHeader_LayoutUpdated;

            dataGrid.OnColumnsLoaded();
        }

        /// <summary>
        /// Rebuilds all columns from scratch, so it can run again when the model reports completion
        /// again.
        /// </summary>
        public void OnComplete()
        {
            try
            {
                var model = DataContext as IComplete;
                if (model == null) return;
                // Assumes an IComplete model also implements IDataTable; otherwise the cast yields
                // null and the access throws, which the catch reports.
                var dataTable = (model as IDataTable).DataTable;
                if (dataTable == null) return;

                dataGrid.Clear(false);

                // Counts enabled columns but is not read afterwards.
                int i = 0;
                // Columns are added using their index in the data table, not their visible
                // position, so bindings still point at the right DisplayValues slot when disabled
                // columns are skipped.
                for (int columnIndex = 0; columnIndex < dataTable.Columns.Count; columnIndex++)
                {
                    var column = dataTable.Columns[columnIndex];
                    if (!column.Enabled)
                        continue;

                    i++;

                    var dir = dataTable.GetSortByColumn(column)?.SortDirection;

                    switch (column.DataType)
                    {
                        case XPlatformShared.Data.DataTableDataTypes.Integer:
                        case XPlatformShared.Data.DataTableDataTypes.Ratio:
                        case XPlatformShared.Data.DataTableDataTypes.Percent:
                        case XPlatformShared.Data.DataTableDataTypes.Number:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal1:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal2:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal3:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal4:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal5:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal6:
                        case XPlatformShared.Data.DataTableDataTypes.Decimal7:
                        case XPlatformShared.Data.DataTableDataTypes.Duration:
                        case XPlatformShared.Data.DataTableDataTypes.ByteCount:
                        case XPlatformShared.Data.DataTableDataTypes.PID:
                            // Numeric, duration, byte-count and PID columns use the right-aligned
                            // cell style.
                            AddTextColumn(column, "CellRight", columnIndex, dir);
                            break;

                        case XPlatformShared.Data.DataTableDataTypes.UserLevel:
                            dataGrid.AddLevelColumn(columnIndex, dir);
                            break;

                        case XPlatformShared.Data.DataTableDataTypes.ActionFlags:
                            dataGrid.AddFlagColumn(columnIndex, dir);
                            break;

                        case XPlatformShared.Data.DataTableDataTypes.Status:
                            dataGrid.AddIsRunningColumn(columnIndex, dir);
                            break;

                        case XPlatformShared.Data.DataTableDataTypes.Gauge:
                            // Gauge columns are identified by column name, not by index.
                            dataGrid.AddGaugeColumn(column.ColumnName, dir);
                            break;

                        default:
                            AddTextColumn(column, "CellText", columnIndex, dir);
                            break;
                    }
                }

                // Runs after every column exists so that view and state can be applied to the
                // complete column set.
                dataGrid.SyncViewAndStateFromDataTable();

                // The header may not exist yet; then no LayoutUpdated hook is added and
                // OnColumnsLoaded is not called from here.
                var header2 = UIUtil.FindFirstChild<System.Windows.Controls.Primitives.DataGridColumnHeader>(dataGrid);
                if (header2 != null)
                    header2.LayoutUpdated += DataGridColumnHeader_LayoutUpdated;
            }
            catch (Exception x)
            {
                Commands.DisplayException(x);
            }
        }

        private void AddTextColumn(XPlatformShared.Data.DataColumnEx columnModel, string style, int i, System.ComponentModel.ListSortDirection? sortDirection)
        {
            // Binds to the row's DisplayValues at the column's data-table index, for example index
            // 3 gives the path "DisplayValues[3]".
            var binding = new System.Windows.Data.Binding(string.Format("{0}[{1}]", "DisplayValues", i)) { Mode = System.Windows.Data.BindingMode.OneWay };
            dataGrid.AddTextColumn(columnModel.ColumnName, style, binding, i, sortDirection);
        }
    }
}
