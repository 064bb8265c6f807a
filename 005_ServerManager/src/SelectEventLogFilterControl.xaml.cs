/*
 * Filter panel for event log options that copies five saved event level flags from application
 * settings into an EventLogViewerOptionsViewModel on load. Save writes them back along with the
 * paging options. Both steps do nothing unless the data context is that view model type.
 */
using System.Windows;
using ServerManager.Properties;
using ServerManagerLibrary;

namespace ServerManager
{
  public partial class SelectEventLogFilterControl : BaseUserControl
  {
    public SelectEventLogFilterControl()
    {
      InitializeComponent();
      base.Loaded += SelectLogFilterControl_Loaded;
    }

    private void SelectLogFilterControl_Loaded(object sender, RoutedEventArgs e)
    {
      if (!(base.DataContext is EventLogViewerOptionsViewModel context))
      {
        return;
      }

      context.Information = Settings.Default.EvtInformation;
      context.Warning = Settings.Default.EvtWarning;
      // Critical is stored in the EvtError setting, and Save uses the same pairing.
      context.Critical = Settings.Default.EvtError;
      context.SuccessAudit = Settings.Default.EvtSuccessAudit;
      context.FailureAudit = Settings.Default.EvtFailureAudit;
    }

    public void Save()
    {
      if (!(base.DataContext is EventLogViewerOptionsViewModel context))
      {
        return;
      }

      Settings.Default.EvtInformation = context.Information;
      Settings.Default.EvtWarning = context.Warning;
      Settings.Default.EvtError = context.Critical;
      Settings.Default.EvtSuccessAudit = context.SuccessAudit;
      Settings.Default.EvtFailureAudit = context.FailureAudit;
      // Save also saves the nested paging control, so a caller saving this panel need not save
      // that control separately.
      this.pagingOptionsCtrl.Save();
    }
  }
}
