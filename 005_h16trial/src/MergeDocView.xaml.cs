using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
  public partial class MergeDocView : BaseDocumentView
  {
    public MergeDocView()
    {
      InitializeComponent();
      base.Loaded += UserControl_Loaded;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!(base.DataContext is BaseViewModel context))
        {
          return;
        }

        // Tells the view model the view is ready; any other DataContext type is skipped.
        context.InitializationComplete();
      }
      catch (Exception ex)
      {
        Commands.DisplayException.Invoke(ex);
      }
    }

    private void OK(object sender, RoutedEventArgs e)
    {
      try
      {
        if (!(base.DataContext is MergeDocViewModel context))
        {
          return;
        }

        // Only the first matching filter control found under ctrl is saved, checked in this order;
        // context.OK is called in every branch, with or without a save.
        if (UIUtil.FindFirstChild<SelectEventLogFilterControl>(ctrl) is SelectEventLogFilterControl eventFilter)
        {
          eventFilter.Save();
          context.OK(sender);
        }
        else if (UIUtil.FindFirstChild<SelectLogViewerFiltersControl>(ctrl) is SelectLogViewerFiltersControl logFilter)
        {
          logFilter.Save();
          context.OK(sender);
        }
        else if (UIUtil.FindFirstChild<SelectGraphAuditLogFilterControl>(ctrl) is SelectGraphAuditLogFilterControl auditFilter)
        {
          auditFilter.Save();
          context.OK(sender);
        }
        else if (UIUtil.FindFirstChild<LogPagingOptionsControl>(ctrl) is LogPagingOptionsControl trapsPaging)
        {
          trapsPaging.Save();
          context.OK(sender);
        }
        else
        {
          context.OK(sender);
        }
      }
      catch (Exception ex)
      {
        Commands.DisplayException.Invoke(ex);
      }
    }

    public void Copy(object sender, ExecutedRoutedEventArgs e)
    {
    }

    public void Copy(object sender)
    {
    }
  }
}
