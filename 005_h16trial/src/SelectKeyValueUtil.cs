using System;

using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Opens the key/value dialog and returns the chosen entry's key, or null when the dialog is
  /// cancelled, nothing is selected or an error occurs.
  /// </summary>
  public static class SelectKeyValueUtil
  {
    /// <summary>
    /// Offers value as a new entry under the next free key, so the caller gets back the key it was
    /// stored under.
    /// </summary>
    public static string Set(string value)
    {
      try
      {
        SelectKeyValueWindow window = new SelectKeyValueWindow() { Owner = System.Windows.Application.Current.MainWindow, Value = value };
        if (window.ShowDialog().GetValueOrDefault(false))
        {
          if (window.DataContext is SelectKeyValueViewModel vm)
          {
            if (vm.SelectedItem is KeyValueViewModel kvvm)
              return kvvm.Name;
          }
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }

      return null;
    }

    /// <summary>
    /// Opens the dialog with the entry named key focused, if it exists.
    /// </summary>
    public static string OpenExisting(string key)
    {
      try
      {
        SelectKeyValueWindow window = new SelectKeyValueWindow() { Owner = System.Windows.Application.Current.MainWindow, Key = key };
        if (window.ShowDialog().GetValueOrDefault(false))
        {
          if (window.DataContext is SelectKeyValueViewModel vm)
          {
            if (vm.SelectedItem is KeyValueViewModel kvvm)
              return kvvm.Name;
          }
        }
      }
      catch (Exception x)
      {
        Commands.DisplayException(x);
      }

      return null;
    }

  }
}
