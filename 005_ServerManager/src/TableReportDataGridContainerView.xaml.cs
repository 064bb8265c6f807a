/*
 * Builds the columns of a dockable report grid from the view model's DataTableEx each time the
 * view model invokes the OnComplete callback. When the grid first loads, the view hands OnComplete
 * to an IComplete view model and then calls InitializationComplete, so a view model that is not
 * IComplete is never initialized here. Each rebuild may first sync the table from saved state,
 * then clears the grid and adds one column per enabled table column, chosen by data type. It then
 * syncs the view and state back from the table and hooks the header's LayoutUpdated, so the grid
 * is told when its columns have been laid out.
 */
using ActiproSoftware.Windows.Controls.Docking;
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Data;
using XPlatformShared.Data;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for TableReportDataGridContainerView.xaml
    /// </summary>
    public partial class TableReportDataGridContainerView : BaseDockableControl
    {
        protected override DockSite _dockSite
        {
            get
            {
                return this.dockSite;
            }
        }

        public BaseMessagePreviewDataGrid DataGrid
        {
            get
            {
                return this.dataGrid;
            }
        }

        public TableReportDataGridContainerView()
        {
            this.InitializeComponent();
            this.dataGrid.Loaded += this.DataGrid_Loaded;
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached first, so the callback wiring and initialization happen once even if Loaded
            // is raised again.
            this.dataGrid.Loaded -= this.DataGrid_Loaded;

            try
            {
                IComplete completeViewModel = this.DataContext as IComplete;

                if (completeViewModel == null)
                {
                    return;
                }

                // Gives the view model a way to trigger a rebuild; the initialized flag below
                // shows that OnComplete can run more than once for one view.
                completeViewModel.OnComplete = new Action(this.OnComplete);

                BaseViewModel baseViewModel = this.DataContext as BaseViewModel;

                if (baseViewModel == null)
                {
                    return;
                }

                baseViewModel.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void DataGridColumnHeader_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires on every layout pass, so the handler detaches itself from the
            // first column header after one pass and then reports the columns as loaded.
            var datagridColumnHeader = dataGrid.FindFirstChild<System.Windows.Controls.Primitives.DataGridColumnHeader>();

            if (datagridColumnHeader != null)
            {
                datagridColumnHeader.LayoutUpdated -= DataGridColumnHeader_LayoutUpdated;
            }

            this.dataGrid.OnColumnsLoaded();
        }

        /// <summary>
        /// Set by the first OnComplete that finds a data table, and decides which SyncFromState
        /// rule applies.
        /// </summary>
        private bool initialized;

        public void OnComplete()
        {
            try
            {
                IComplete completeViewModel = this.DataContext as IComplete;

                if (completeViewModel == null)
                {
                    return;
                }

                DataTableEx dataTable = ((IDataTable)completeViewModel).DataTable;
                if (dataTable == null)
                {
                    return;
                }
                // On the first build, report content view models skip the sync from saved state
                // even when SyncFromState is true; on every later build SyncFromState alone
                // decides.
                if (!initialized)
                {
                    initialized = true;
                    if (completeViewModel.SyncFromState && !(completeViewModel is IReportContentViewModel))
                    {
                        this.dataGrid.SyncDataTableFromState();
                    }
                }
                else if (completeViewModel.SyncFromState)
                {
                    this.dataGrid.SyncDataTableFromState();
                }

                this.dataGrid.Clear(false);

                // Counts the enabled columns seen so far, including one that is then skipped
                // below.
                int addedColumnCount = 0;

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumnEx columnModel = dataTable.Columns[i];

                    if (!columnModel.Enabled)
                    {
                        continue;
                    }

                    addedColumnCount++;

                    System.ComponentModel.ListSortDirection? sortDirection = dataTable.GetSortByColumn(columnModel)?.SortDirection;

                    // A trailing Message column is left out of the grid when the enabled count,
                    // including that column, exceeds four. Example: six enabled columns ending in
                    // Message give a count of 6 at the last index, so Message is skipped. With
                    // four enabled columns the count is 4, and Message is shown.
                    if (i == dataTable.Columns.Count - 1 && addedColumnCount > 4 && columnModel.ColumnName == ServerManagerLibrary.Resources.MESSAGE)
                    {
                        continue;
                    }

                    // Numeric and date types get the right-aligned CellRight style, and types
                    // without a case fall back to CellText. The INTENT case adds no column; it
                    // only switches on always-visible row details.
                    switch (columnModel.DataType)
                    {
                        case DataTableDataTypes.BYTE:
                        case DataTableDataTypes.DATE_TIME:
                        case DataTableDataTypes.DECIMAL:
                        case DataTableDataTypes.DOUBLE:
                        case DataTableDataTypes.INT:
                        case DataTableDataTypes.LONG:
                        case DataTableDataTypes.MONEY:
                        case DataTableDataTypes.SHORT:
                        case DataTableDataTypes.SMALL_DATE_TIME:
                        case DataTableDataTypes.UINT:
                        case DataTableDataTypes.USHORT:
                        case DataTableDataTypes.MESSAGE_COUNT:
                        case DataTableDataTypes.MEGABYTES:
                            this.AddTextColumn(columnModel, "CellRight", i, sortDirection);
                            break;

                        case DataTableDataTypes.LEVEL:
                            this.dataGrid.AddLevelColumn(i, sortDirection);
                            break;

                        case DataTableDataTypes.FLAG:
                            this.dataGrid.AddFlagColumn(i, sortDirection);
                            break;

                        case DataTableDataTypes.IS_RUNNING:
                            this.dataGrid.AddIsRunningColumn(i, sortDirection);
                            break;

                        case DataTableDataTypes.PERCENT:
                            // Like the other grids, the gauge column takes the column's name as
                            // its header.
                            this.dataGrid.AddGaugeColumn(columnModel.ColumnName, sortDirection);
                            break;

                        case DataTableDataTypes.INTENT:
                            this.dataGrid.RowDetailsTemplate = (DataTemplate)this.FindResource("MessageGraphPreview");
                            this.dataGrid.RowDetailsVisibilityMode = System.Windows.Controls.DataGridRowDetailsVisibilityMode.Visible;
                            break;

                        default:
                            this.AddTextColumn(columnModel, "CellText", i, sortDirection);
                            break;
                    }
                }

                this.dataGrid.SyncViewAndStateFromDataTable();

                var datagridColumnHeader = dataGrid.FindFirstChild<System.Windows.Controls.Primitives.DataGridColumnHeader>();

                if (datagridColumnHeader != null)
                {
                    datagridColumnHeader.LayoutUpdated += DataGridColumnHeader_LayoutUpdated;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void AddTextColumn(DataColumnEx columnModel, string style, int i, System.ComponentModel.ListSortDirection? sortDirection)
        {
            // The index i is the column's position in the full table, not among the shown columns,
            // so with column 0 disabled the second table column binds to DisplayValues[1]. OneTime
            // reads each cell once, when the row is bound.
            var binding = new Binding(string.Format("{0}[{1}]", nameof(RowData.DisplayValues), i)) { Mode = BindingMode.OneTime };
            this.dataGrid.AddTextColumn(columnModel.ColumnName, style, binding, i, sortDirection);
        }
    }
}
