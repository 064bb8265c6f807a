/*
 * Shows a data table in a grid that starts with no headers. When the control loads, headers are
 * turned on only if the view model's table has a "ShowHeaders" extended property whose value is
 * true. If the table already has rows, the columns are built at once. Otherwise the container's
 * OnComplete is handed to the view model as its callback. Errors are shown through
 * Commands.DisplayException.
 */
using ServerManagerLibrary;
using System;
using System.Windows.Controls;
using XPlatformShared.Data;
using System.Windows;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for DataTableControl.xaml
    /// </summary>
    public partial class DataTableControl : UserControl
    {
        public DataTableControl()
        {
            InitializeComponent();
            this.Loaded += DataTableControl_Loaded;
            containerView.dataGrid.HeadersVisibility = DataGridHeadersVisibility.None;
            containerView.dataGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        private void DataTableControl_Loaded(object sender, RoutedEventArgs e)
        {
          try
          {
            var vm = this.DataContext as IComplete;
            if (vm != null)
            {
                var showHeaders = ((IDataTable)vm).DataTable.GetExtendedProperty("ShowHeaders");
                if (showHeaders is bool)
                {
                  if ((bool)showHeaders)
                     {
                        containerView.dataGrid.HeadersVisibility = DataGridHeadersVisibility.All;
                     }
                }

                // Rows already present means the data arrived before load, so nothing would
                // trigger OnComplete later and it has to run now.
                if (((IDataTable)vm).DataTable.Rows.Count > 0)
                {
                  containerView.OnComplete();
                }
                else
                {
                  vm.OnComplete = containerView.OnComplete;
                }
            }
          }
          catch (Exception ex)
          {
            Commands.DisplayException(ex);
          }
        }
    }
}
