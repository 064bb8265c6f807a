using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
  public class LogTypeFilterTemplateSelector : DataTemplateSelector
  {
    public DataTemplate MergeEventLogsTemplate { get; set; }
    public DataTemplate MergeSyslogsTemplate { get; set; }
    public DataTemplate MergeTextLogsTemplate { get; set; }
    public DataTemplate MergeGraphAuditLogsTemplate { get; set; }
    public DataTemplate MergeSnmpTrapsTemplate { get; set; }
    public DataTemplate MergeMonitorsTemplate { get; set; }

    /// <summary>
    /// Order matters: the three specific option types are checked before the base
    /// LogViewerOptionsViewModel, which is then split by LogType. Any other log type returns null.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (item is EventLogViewerOptionsViewModel)
      {
        return MergeEventLogsTemplate;
      }
      else if (item is TextLogViewerOptionsViewModel)
      {
        return MergeTextLogsTemplate;
      }
      else if (item is SnmpTrapViewerOptionsViewModel)
      {
        return MergeSnmpTrapsTemplate;
      }
      else if (item is LogViewerOptionsViewModel logOptions)
      {
        switch (logOptions.SelectFilterVM.LogType)
        {
          case LogTypes.Syslog:
            return MergeSyslogsTemplate;

          case LogTypes.GraphAudit:
            return MergeGraphAuditLogsTemplate;

          case LogTypes.Monitor:
            return MergeMonitorsTemplate;
        }
      }
      return null;
    }
  }
}
