using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
  /// <summary>
  /// Base for log views that switch on real-time mode whenever they load.
  /// </summary>
  public abstract class BaseRealTimeLogDocView : BaseDataGridDocumentView
  {
    protected abstract bool IsRealTime
    {
      set;
    }

    public BaseRealTimeLogDocView()
    {
      this.Loaded += MyControl_Loaded;
    }

    private void MyControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Runs on every Loaded event, so real-time mode comes back on after the view is re-shown.
        this.IsRealTime = true;
      }
      catch (Exception ex)
      {
        Commands.DisplayException.Invoke(ex);
      }
    }
  }
}
