using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
  public partial class TableReportDocView : BaseTableDocView
  {
    /// <summary>
    /// Find and copy go to the grid inside the container view.
    /// </summary>
    public override BaseMessagePreviewDataGrid DataGrid => dataGridContainer.dataGrid;

    public TableReportDocView() : base()
    {
      InitializeComponent();

      // The find toolbar searches the same grid that the F3 bindings in the base class use.
      findToolbarCtrl.DataGrid = dataGridContainer.dataGrid;

      Loaded += UserControl_Loaded;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Detached on the first load so later loads do not call InitializationComplete again.
      Loaded -= UserControl_Loaded;

      try
      {
        if (DataContext is BaseViewModel vm)
        {
          vm.InitializationComplete();
        }
      }
      catch (Exception) { }
    }

    private void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is System.Windows.Controls.Primitives.ToggleButton button)
        {
          // Each toggle button's DataContext is one tab view model; clicking makes it the report's
          // selected tab.
          if (button.DataContext is TabItemViewModel tabVM)
          {
            if (DataContext is TableReportContentViewModel reportVM)
            {
              reportVM.SelectedTabVM = tabVM;
            }
          }
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }
  }
}
