/*
 * Hosts a GroupByDataGrid and rebuilds its columns from the view model's data table. When the grid
 * first loads, it registers OnComplete as the view model's completion callback and then signals
 * InitializationComplete. OnComplete writes grid state into the table and clears the grid. It then
 * adds a column for each enabled table column, picking the kind by data type, and syncs the view
 * and state back from the table. Row load and unload handlers attach and detach each row item's
 * details-changed event so the row's details visibility follows DisplayRowDetails. Each handler
 * shows exceptions through Commands.DisplayException instead of letting them escape.
 */
using System;
using System.Windows.Controls;
using XPlatformShared.Data;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls.Primitives;
using ServerManagerLibrary;
using System.ComponentModel;

namespace ServerManager
{
    public partial class DynamicGroupByTableDataGridContainerView : UserControl
    {
        #region GroupBy Data Grid

        public GroupByDataGrid DataGrid
        {
            get { return this.dataGrid; }
        }

        public DynamicGroupByTableDataGridContainerView()
        {
            InitializeComponent();

            this.dataGrid.Loaded += DataGrid_Loaded;
            this.dataGrid.LoadingRow += DataGrid_LoadingRow;
            this.dataGrid.UnloadingRow += DataGrid_UnloadingRow;
        }

        void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded again when the grid re-enters the visual tree, so detaching
            // here makes the setup run once.
            dataGrid.Loaded -= DataGrid_Loaded;

            try
            {
                var vm = this.DataContext as IComplete;
                if (vm == null) return;

                // The callback is registered before InitializationComplete runs, so a completion
                // raised during initialization can already reach this view.
                vm.OnComplete = this.OnComplete;

                var viewModel = this.DataContext as BaseViewModel;
                // A view model that is IComplete but not BaseViewModel still gets the callback,
                // but no initialization signal.
                if (viewModel == null) return;

                viewModel.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        void DataGrid_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            try
            {
                var clrRowVM = e.Row.Item as IDataGridRowDetails;
                if (null != clrRowVM)
                {
                    clrRowVM.DisplayRowDetailsChanged += new PropertyChangedEventHandler(Vm_PropertyChanged);
                    // The event only reports later changes, so calling the handler directly
                    // applies the item's current DisplayRowDetails when the row appears; the null
                    // args are safe because the handler ignores them.
                    Vm_PropertyChanged(clrRowVM, null);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        void DataGrid_UnloadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            try
            {
                var clrRowVM = e.Row.Item as IDataGridRowDetails;
                if (null != clrRowVM)
                {
                    // Rows can be recycled and loaded again, so without this matching detach each
                    // reload would add another subscription to the same item.
                    clrRowVM.DisplayRowDetailsChanged -= Vm_PropertyChanged;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var clrRowVM = sender as IDataGridRowDetails;
                if (null != clrRowVM)
                {
                    dataGrid.SetDetailsVisibilityForItem(sender, clrRowVM.DisplayRowDetails ? Visibility.Visible : Visibility.Collapsed);
                }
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
                var columnHeader = UIUtil.FindFirstChild<DataGridColumnHeader>(dataGrid);
                if (null != columnHeader)
                {
                    // Detaching from the first header found limits OnColumnsLoaded to one layout
                    // pass after each rebuild.
                    columnHeader.LayoutUpdated -= DataGridColumnHeader_LayoutUpdated;
                }
                dataGrid.OnColumnsLoaded();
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
                var vm = this.DataContext as IComplete;
                if (vm == null) return;

                // Grid state is stored into the table before the columns are discarded, and
                // SyncViewAndStateFromDataTable reads it back after the rebuild.
                this.dataGrid.SyncDataTableFromState();

                var dataTable = ((IDataTable)vm).DataTable;
                dataGrid.Clear(false);
                // i is the index in the table's column list, and it is passed on even when earlier
                // columns were skipped.
                for (var i = 0; i < dataTable.Columns.Count; i++)
                {
                    var column = dataTable.Columns[i];
                    if (column.Enabled)
                    {
                        var sortByColumn = dataTable.GetSortByColumn(column);
                        var sortDirection = sortByColumn?.SortDirection;
                        // A MESSAGE column is hidden only when it is last and the table has more
                        // than four columns: with five columns, index 4 named MESSAGE is skipped,
                        // while with four it is shown.
                        if (i == dataTable.Columns.Count - 1 && dataTable.Columns.Count > 4 && column.ColumnName == Properties.Resources.MESSAGE) continue;
                        switch (column.DataType)
                        {
                            // ComboBox-typed columns are never shown; CellEnum is the type that
                            // gets a combo box column.
                            case DataTableDataTypes.ComboBox:
                                continue;

                            case DataTableDataTypes.NotSet:
                            case DataTableDataTypes.Int:
                            case DataTableDataTypes.Byte:
                            case DataTableDataTypes.DateTime:
                            case DataTableDataTypes.BigInt:
                            case DataTableDataTypes.Enum:
                            case DataTableDataTypes.Float:
                            case DataTableDataTypes.Double:
                            case DataTableDataTypes.Short:
                            case DataTableDataTypes.Timer:
                            case DataTableDataTypes.DateNullable:
                            case DataTableDataTypes.Decimal:
                            case DataTableDataTypes.Percent:
                                // Numeric, date, timer and percent types are drawn with the
                                // CellRightLabel style.
                                this.AddTextColumn(column, "CellRightLabel", i, sortDirection);
                                continue;

                            case DataTableDataTypes.CrossTabLevel:
                                dataGrid.AddLevelColumn(i, sortDirection);
                                continue;

                            case DataTableDataTypes.Flag:
                                dataGrid.AddFlagColumn(i, sortDirection);
                                continue;

                            case DataTableDataTypes.IsRunning:
                                dataGrid.AddIsRunningColumn(i, sortDirection);
                                continue;

                            case DataTableDataTypes.Gauge:
                                // Unlike the other adders, the gauge column is identified by name
                                // rather than index.
                                dataGrid.AddGaugeColumn(column.ColumnName, sortDirection);
                                continue;

                            case DataTableDataTypes.CellEnum:
                                this.AddComboBoxColumn(column, i, sortDirection);
                                continue;
                        }
                        // Any data type not listed above falls through the switch to a
                        // left-aligned text column.
                        AddTextColumn(column, "CellLeftLabel", i, sortDirection);
                    }
                }
                dataGrid.SyncViewAndStateFromDataTable();

                // This fixes a bug causing all the column headers to
                // be condensed by 1 pixel for the current column and every column
                // after that upon loading the data grid.
                var columnHeader = UIUtil.FindFirstChild<DataGridColumnHeader>(dataGrid);
                if (null != columnHeader)
                {
                    columnHeader.LayoutUpdated += DataGridColumnHeader_LayoutUpdated;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void AddTextColumn(
            DataColumnEx columnModel,
            string style,
            int i,
            ListSortDirection? sortDirection)
        {
            // The cell binds to the column's Key, or to an empty path when Key is null, and OneWay
            // keeps cells display-only.
            var binding = new Binding(columnModel.Key ?? string.Empty)
            {
                Mode = BindingMode.OneWay
            };

            var vm = this.DataContext as IColumnFilterViewModel;
            if (vm != null)
            {
                // A filter view model for this key switches to the filtered variant, which takes
                // the filter VM in place of the column name.
                var columnFilterVM = vm.GetColumnFilterVM(columnModel.Key);
                if (columnFilterVM != null)
                {
                    dataGrid.AddTextColumnWithFilter(columnFilterVM, style, binding, i, sortDirection);
                    return;
                }
            }
            dataGrid.AddTextColumn(columnModel.ColumnName, style, binding, i, sortDirection);
        }

        private void AddComboBoxColumn(
            DataColumnEx columnModel,
            int i,
            ListSortDirection? sortDirection)
        {
            // The path is built from the key: for example, Key "Status" binds to "SelectStatusVM"
            // on the row item.
            var binding = new Binding("Select" + columnModel.Key + "VM")
            {
                Mode = BindingMode.OneWay
            };

            var vm = this.DataContext as IColumnFilterViewModel;
            if (vm != null)
            {
                var columnFilterVM = vm.GetColumnFilterVM(columnModel.Key);
                if (columnFilterVM != null)
                {
                    // As with text columns, an available filter view model takes precedence over
                    // the plain combo box column.
                    dataGrid.AddComboBoxColumnWithFilter(columnFilterVM, binding, i, sortDirection);
                    return;
                }
            }
            dataGrid.AddComboBoxColumn(columnModel.ColumnName, binding, i, sortDirection);
        }
        #endregion
    }
}
