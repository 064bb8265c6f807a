using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Document pane over a GroupByDataGrid; F3 and Shift+F3 run find next and previous on the grid
  /// supplied by the subclass.
  /// </summary>
  public abstract class BaseGroupByTableDocView : BaseDocumentView
  {
    public abstract GroupByDataGrid DataGrid { get; }

    public BaseGroupByTableDocView()
    {
      // Plain F3 steps forward; the Shift binding below steps back, so both keys stay on one key
      // with different modifiers.
      InputBindings.Add(new KeyBinding { Command = new Command(FindNext), Key = Key.F3 });
      InputBindings.Add(new KeyBinding { Command = new Command(FindPrevious), Key = Key.F3, Modifiers = ModifierKeys.Shift });
    }

    protected void DisplayViewMenu(object sender, RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.Button button)
      {
        // Opens the button's own context menu below it; a sender that is not a Button is ignored.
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
        // Errors are shown to the user rather than thrown out of the key or click handler.
        Commands.DisplayException(x);
      }
    }

    protected void FindNext(object sender)
    {
      try
      {
        DataGrid.FindNext(sender, null);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }

    protected void FindPrevious(object sender)
    {
      try
      {
        DataGrid.FindPrevious(sender, null);
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }
    }
  }
}
