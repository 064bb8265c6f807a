using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager;

/// <summary>
/// Object template selector
/// Select view template based on object type
/// </summary>
public class ObjectTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    //
    // Action template properties... use standard action naming
    //

    public DataTemplate EmailTemplate { get; set; }

    public DataTemplate SyslogTemplate { get; set; }

    public DataTemplate EventLogTemplate { get; set; }

    public DataTemplate DesktopTemplate { get; set; }

    public DataTemplate SnmpTrapTemplate { get; set; }

    public DataTemplate FileTemplate { get; set; }

    public DataTemplate SmsTemplate { get; set; }

    public DataTemplate ExecutableTemplate { get; set; }

    public DataTemplate ServiceTemplate { get; set; }

    public DataTemplate MicrosoftTeamsTemplate { get; set; }

    //
    // Filter template properties... use standard filter naming
    //

    public DataTemplate LogFilterTemplate { get; set; }

    public DataTemplate LogSimpleFilterTemplate { get; set; }

    public DataTemplate EventLogSimpleFilterCriteriaTemplate { get; set; }

    public DataTemplate SyslogSimpleFilterCriteriaTemplate { get; set; }

    public DataTemplate TextLogSimpleFilterCriteriaTemplate { get; set; }

    public DataTemplate CSharpFilterTemplate { get; set; }

    public DataTemplate ComplexFilterTemplate { get; set; }

    //
    // Schedule template properties... use standard schedule naming
    //

    public DataTemplate FixedScheduleTemplate { get; set; }

    public DataTemplate RangeScheduleTemplate { get; set; }

    public DataTemplate RealTimeScheduleTemplate { get; set; }

    //
    // Data Provider template properties... use standard data provider naming
    //

    public DataTemplate FileSystemTemplate { get; set; }

    public DataTemplate SqliteTemplate { get; set; }

    public DataTemplate SqlServerTemplate { get; set; }

    public DataTemplate MySqlTemplate { get; set; }

    public DataTemplate ElasticSearchTemplate { get; set; }

    /// <summary>
    /// Select template based on type
    /// </summary>
    /// <param name="item"></param>
    /// <param name="container"></param>
    /// <returns></returns>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if(item is EmailActionViewModel)
        {
            return EmailTemplate;
        }
        else if(item is SyslogActionViewModel)
        {
            return SyslogTemplate;
        }
        else if (item is EventLogActionViewModel)
        {
            return EventLogTemplate;
        }
        else if (item is DesktopActionViewModel)
        {
            return DesktopTemplate;
        }
        else if (item is SnmpTrapActionViewModel)
        {
            return SnmpTrapTemplate;
        }
        else if (item is FileActionViewModel)
        {
            return FileTemplate;
        }
        else if (item is SmsActionViewModel)
        {
            return SmsTemplate;
        }
        else if (item is ExecutableActionViewModel)
        {
            return ExecutableTemplate;
        }
        else if (item is ServiceActionViewModel)
        {
            return ServiceTemplate;
        }
        else if (item is MicrosoftTeamsActionViewModel)
        {
            return MicrosoftTeamsTemplate;
        }
        else if (item is EventLogFilterViewModel 
                 || item is SyslogFilterViewModel 
                 || item is TextLogFilterViewModel 
                 || item is GraphAuditLogFilterViewModel 
                 || item is GenericFilterViewModel
                 || item is SnmpTrapFilterViewModel)
        {
            return LogFilterTemplate;
        }
        else if (item is EventLogSimpleFilterViewModel || item is SyslogSimpleFilterViewModel || item is TextLogSimpleFilterViewModel)
        {
            return LogSimpleFilterTemplate;
        }
        else if (item is EventLogFilterCriteriaViewModel)
        {
            return EventLogSimpleFilterCriteriaTemplate;
        }
        else if (item is SyslogFilterCriteriaViewModel)
        {
            return SyslogSimpleFilterCriteriaTemplate;
        }
        else if (item is TextLogFilterCriteriaViewModel)
        {
            return TextLogSimpleFilterCriteriaTemplate;
        }
        else if (item is CSharpFilterViewModel)
        {
            return CSharpFilterTemplate;
        }
        else if (item is BaseComplexFilterViewModel)
        {
            return ComplexFilterTemplate;
        }
        else if (item is ScheduleFixedViewModel)
        {
            return FixedScheduleTemplate;
        }
        else if (item is ScheduleRangeViewModel)
        {
            return RangeScheduleTemplate;
        }
        else if (item is ScheduleRealTimeViewModel)
        {
            return RealTimeScheduleTemplate;
        }
        else if (item is FileSystemDataProviderViewModel)
        {
            return FileSystemTemplate;
        }
        else if (item is SqliteDataProviderViewModel)
        {
            return SqliteTemplate;
        }
        else if (item is SqlServerDataProviderViewModel)
        {
            return SqlServerTemplate;
        }
        else if (item is MySqlDataProviderViewModel)
        {
            return MySqlTemplate;
        }
        else if (item is ElasticSearchDataProviderViewModel)
        {
            return ElasticSearchTemplate;
        }

        return null;
    }
}
