/*
 * Filter panel for Graph audit logs that loads the GraphAuditSuccess, Notice and Failure settings
 * into a LogViewerOptionsViewModel's Info, Warning and Critical flags. Save writes them back and
 * also saves the nested paging options.
 */
using System.Windows;
using ServerManager.Properties;
using ServerManagerLibrary;

namespace ServerManager
{
  public partial class SelectGraphAuditLogFilterControl : BaseUserControl
  {
    public SelectGraphAuditLogFilterControl()
    {
      InitializeComponent();
      base.Loaded += SelectLogFilterControl_Loaded;
    }

    private void SelectLogFilterControl_Loaded(object sender, RoutedEventArgs e)
    {
      if (!(base.DataContext is LogViewerOptionsViewModel context))
      {
        return;
      }

      context.Info = Settings.Default.GraphAuditSuccess;
      context.Warning = Settings.Default.GraphAuditNotice;
      context.Critical = Settings.Default.GraphAuditFailure;
    }

    public void Save()
    {
      if (!(base.DataContext is LogViewerOptionsViewModel context))
      {
        return;
      }

      Settings.Default.GraphAuditSuccess = context.Info;
      Settings.Default.GraphAuditNotice = context.Warning;
      Settings.Default.GraphAuditFailure = context.Critical;
      this.pagingOptionsCtrl.Save();
    }
  }
}
