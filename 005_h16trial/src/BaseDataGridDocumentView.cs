using System;
using System.Windows;

using ServerManagerLibrary;


namespace ServerManager
{
  /// <summary>
  /// Document pane base that tells its view model initialization is complete once the control has
  /// loaded.
  /// </summary>
  public abstract class BaseDataGridDocumentView : BaseDocumentView
  {
    protected abstract GroupByDataGrid DataGrid { get; }
    public BaseDataGridDocumentView()
    {
      // Loaded can fire again after the pane is re-docked, so InitializationComplete may be called
      // more than once.
      Loaded += Control_Loaded;
    }

    protected virtual void Control_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Models that are not BaseViewModel are skipped without error.
        if (DataContext is BaseViewModel vm)
        {
          vm.InitializationComplete();
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void DisplayViewMenu(object sender, RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.Button button)
      {
        button.ContextMenu.IsEnabled = true;
        button.ContextMenu.PlacementTarget = sender as System.Windows.Controls.Button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
      }
    }

    protected void Copy(object sender, RoutedEventArgs e)
    {
      try
      {
        DataGrid.Copy(sender, e);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    /// <summary>
    /// Unlike the other table views, this one passes the routed event args through to the grid.
    /// </summary>
    protected void FindNext(object sender, RoutedEventArgs e)
    {
      try
      {
        DataGrid.FindNext(sender, e);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void FindPrevious(object sender, RoutedEventArgs e)
    {
      try
      {
        DataGrid.FindPrevious(sender, e);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

  }
}
