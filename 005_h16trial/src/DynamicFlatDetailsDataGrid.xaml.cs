using ServerManagerLibrary;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using XPlatformShared.Data;

namespace ServerManager
{
    /// <summary>
    /// Builds its columns at run time from the DataTable of an IComplete data context, once that
    /// table exists.
    /// </summary>
    public class DynamicFlatDetailsDataGrid : FlatDetailsDataGrid
    {     
        public DynamicFlatDetailsDataGrid()
        {
            InitializeComponent();

            Loaded += DynamicFlatDetailsDataGrid_Loaded;
        }

        private void DynamicFlatDetailsDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the columns are built only on the first Loaded, even if the
            // control is unloaded and loaded again.
            Loaded -= DynamicFlatDetailsDataGrid_Loaded;

            if (!(DataContext is IComplete que))
                return;

            // With no table yet, building waits for the data context to call OnComplete; otherwise
            // it runs now.
            if (que.DataTable == null)            
                que.OnComplete = OnComplete;
            
            else            
                OnComplete();            
        }

        public void OnComplete()
        {
            try
            {
                if (!(DataContext is IComplete que))
                    return;

                // Safe to call before data arrives: without an IComplete context or a table it
                // returns without adding columns.
                DataTableEx dataTable = que.DataTable;
                if (dataTable == null)
                    return;

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumnEx columnModel = dataTable.Columns[i];
                    if (columnModel.Enabled)
                    {
                        
                        // Null when the table has no sort for this column, so the column starts
                        // unsorted.
                        ListSortDirection? direction = dataTable.GetSortByColumn(columnModel)?.SortDirection;

                        // A MESSAGE column is dropped only when it is the last of more than four
                        // columns; with four or fewer it is shown.
                        if (i == dataTable.Columns.Count - 1 && dataTable.Columns.Count>4 && columnModel.ColumnName == ServerManagerLibrary.Resources.MESSAGE )
                            continue;

                        switch (columnModel.DataType)                        {
                            case DataTableDataTypes.EMPTY:
                                continue;

                            // Numeric, date and duration values are right-aligned through the
                            // CellRight style.
                            case DataTableDataTypes.BYTE:
                            case DataTableDataTypes.SBYTE:
                            case DataTableDataTypes.SHORT:
                            case DataTableDataTypes.USHORT:
                            case DataTableDataTypes.INT:
                            case DataTableDataTypes.UINT:
                            case DataTableDataTypes.LONG:
                            case DataTableDataTypes.ULONG:
                            case DataTableDataTypes.FLOAT:
                            case DataTableDataTypes.DOUBLE:
                            case DataTableDataTypes.DECIMAL:
                            case DataTableDataTypes.BIGINTEGER:
                            case DataTableDataTypes.DATETIME:
                            case DataTableDataTypes.TIMESPAN:
                                AddTextColumn(columnModel, "CellRight", i, direction);
                                continue;

                            case DataTableDataTypes.HEARTBEAT:
                                AddLevelColumn(i, direction);
                                continue;

                            case DataTableDataTypes.FLAG:
                                AddFlagColumn(i, direction);
                                continue;

                            case DataTableDataTypes.ISRUNNING:
                                AddIsRunningColumn(i, direction);
                                continue;
                               
                            case DataTableDataTypes.PROGRESSBAR:
                                // Unlike the other special columns, the gauge is added by column
                                // name rather than by index.
                                AddGaugeColumn(columnModel.ColumnName, direction);
                                continue;
                                
                            case DataTableDataTypes.STRING:
                            // Strings and any type not listed above fall back to a plain text
                            // column.
                            default:
                                AddTextColumn(columnModel, "CellText", i, direction);
                                break;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Any failure while building is shown to the user, and the columns added before it
                // stay in the grid.
                Commands.DisplayException(ex);
            }
        }

        private void AddTextColumn(DataColumnEx columnModel, string style, int i, ListSortDirection? sortDirection)
        {
                // A null Key binds to an empty path, which binds to the row item itself.
                Binding colBinding = new Binding(columnModel.Key ?? "") { Mode = BindingMode.OneWay };

                AddTextColumn(columnModel.ColumnName, style, colBinding, i, sortDirection);
        }
    }
}
