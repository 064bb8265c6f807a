/*
 * Docked container around a GroupByDataGrid whose columns are built from a view model's DataTable
 * description. When the grid first loads, it hands OnComplete to the IComplete view model and then
 * calls InitializationComplete. OnComplete copies grid state into the table, sorts it, clears the
 * columns and rebuilds them by data type, then restores view state and waits for a column header
 * layout pass before telling the grid its columns are loaded. Row items that expose a row-details
 * flag are subscribed while their row is loaded, so details visibility follows DisplayRowDetails.
 */
using ServerManagerLibrary;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using XPlatformShared.Data;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for DynamicTableDataGridContainerView.xaml
    /// </summary>
    public partial class DynamicTableDataGridContainerView : BaseDockableControl
    {
        protected override ActiproSoftware.Windows.Controls.Docking.DockSite _dockSite => dockSite;

        public GroupByDataGrid DataGrid => dataGrid;

        public DynamicTableDataGridContainerView()
        {
            InitializeComponent();
            this.dataGrid.Loaded += DataGrid_Loaded;
            this.dataGrid.LoadingRow += DataGrid_LoadingRow;
            this.dataGrid.UnloadingRow += DataGrid_UnloadingRow;
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed first, so this wiring runs once even if the grid is loaded again.
            this.dataGrid.Loaded -= DataGrid_Loaded;
            try
            {
                if (this.DataContext is not IComplete vm1) return;
                vm1.OnComplete = OnComplete;
                // OnComplete is assigned before InitializationComplete, so the callback is already
                // in place when the view model is told the view is ready; a context that is not a
                // BaseViewModel gets the callback but no call.
                if (this.DataContext is not BaseViewModel vm2) return;
                vm2.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                if (e.Row.Item is IDataGridRowDetails vm1)
                {
                    vm1.DisplayRowDetailsChanged += Vm_PropertyChanged;
                    // Called once with null args so the row's details match the current flag
                    // without waiting for a change.
                    Vm_PropertyChanged(vm1, null);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void DataGrid_UnloadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                if (e.Row.Item is IDataGridRowDetails vm1)
                {
                    // Detaching here matters because loading the row again subscribes again;
                    // without it, an item shown again would carry a second handler.
                    vm1.DisplayRowDetailsChanged -= Vm_PropertyChanged;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // The event args are never read, so the null passed from DataGrid_LoadingRow is
                // fine.
                if (sender is IDataGridRowDetails model) this.dataGrid.SetDetailsVisibilityForItem(sender, model.DisplayRowDetails ? Visibility.Visible : Visibility.Collapsed);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void DataGridColumnHeader_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                // Runs once: it detaches itself from the first header found in the grid, then
                // tells the grid that columns are loaded.
                var ch = UIUtil.FindFirstChild<DataGridColumnHeader>(this.dataGrid);
                if (ch != null) ch.LayoutUpdated -= DataGridColumnHeader_LayoutUpdated;
                this.dataGrid.OnColumnsLoaded();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        public void OnComplete()
        {
            try
            {
                if (this.DataContext is not IComplete vm) return;
                // Grid state is copied into the table before Clear(false) discards the columns,
                // and the table is then sorted.
                this.dataGrid.SyncDataTableFromState();

                var table = vm.DataTable;
                table.Sort();

                this.dataGrid.Clear(false);
                // i is the position in table.Columns, not among the shown columns, so skipped
                // columns leave gaps in the indexes passed to the grid.
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var columnModel = table.Columns[i];
                    if (columnModel.Enabled is false) continue;
                    var sortOrder = table.GetSortByColumn(columnModel)?.SortDirection;
                    // A MESSAGE column is dropped only when it is the last of more than four
                    // columns. With 5 columns it is skipped at index 4; with 4 columns it is
                    // shown.
                    if (i == (table.Columns.Count - 1) && table.Columns.Count > 4 && columnModel.ColumnName == ServerManagerLibrary.Resources.MESSAGE) continue;
                    // Hidden columns add nothing. The listed numeric, time and percentage types
                    // use style CellRightLabel. Unlisted types fall to CellLeftLabel.
                    switch (columnModel.DataType)
                    {
                        case DataTableDataTypes.Hidden:
                            continue;
                        case DataTableDataTypes.Pid:
                        case DataTableDataTypes.NumKb:
                        case DataTableDataTypes.NumKbYesNo:
                        case DataTableDataTypes.Int:
                        case DataTableDataTypes.TimeSpanMSec:              
                        case DataTableDataTypes.IntTb:
                        case DataTableDataTypes.NumKbYesNoShared:
                        case DataTableDataTypes.NumKbShared:
                        case DataTableDataTypes.TimeSpanDHMS:
                        case DataTableDataTypes.TimeSpanSec:
                        case DataTableDataTypes.RankAsc:
                        case DataTableDataTypes.Generic:
                        case DataTableDataTypes.Double:
                        case DataTableDataTypes.Percent:
                            AddTextColumn(columnModel, "CellRightLabel", i, sortOrder);
                            break;
                        case DataTableDataTypes.DiagnosticsLevel:
                            this.dataGrid.AddLevelColumn(i, sortOrder);
                            break;
                        case DataTableDataTypes.IsFlagged:
                            this.dataGrid.AddFlagColumn(i, sortOrder);
                            break;
                        case DataTableDataTypes.IsRunning:
                            this.dataGrid.AddIsRunningColumn(i, sortOrder);
                            break;
                        case DataTableDataTypes.RelativeUsage:
                            // The gauge column is given the column name rather than the index i.
                            this.dataGrid.AddGaugeColumn(columnModel.ColumnName, sortOrder);
                            break;
                        case DataTableDataTypes.ComboBox:
                            AddComboBoxColumn(columnModel, i, sortOrder);
                            break;                        
                        default:                            
                            AddTextColumn(columnModel, "CellLeftLabel", i, sortOrder);
                            break;
                    }
                }
                this.dataGrid.SyncViewAndStateFromDataTable();
                // Hooks the first header's layout pass so OnColumnsLoaded runs after the new
                // columns are laid out; if no header exists yet, nothing calls it from here.
                var ch = UIUtil.FindFirstChild<DataGridColumnHeader>(this.dataGrid);
                if (ch != null) ch.LayoutUpdated += DataGridColumnHeader_LayoutUpdated;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void AddTextColumn(DataColumnEx columnModel, string style, int i, ListSortDirection? sortDirection)
        {
            // One-way binding to the row property named by Key. A null Key gives an empty path,
            // which binds to the row item itself.
            var binding = new Binding(columnModel.Key ?? "")
            {
                Mode = BindingMode.OneWay
            };
            this.dataGrid.AddTextColumn(columnModel.ColumnName, style, binding, i, sortDirection);
        }

        private void AddComboBoxColumn(DataColumnEx columnModel, int i, ListSortDirection? sortDirection)
        {
            // Binds to a per-row property built from the key; for example, Key Status binds to
            // SelectStatusVM.
            var binding = new Binding("Select" + columnModel.Key + "VM")
            {
                Mode = BindingMode.OneWay
            };
            this.dataGrid.AddComboBoxColumn(columnModel.ColumnName, binding, i, sortDirection);
        }
    }
}
