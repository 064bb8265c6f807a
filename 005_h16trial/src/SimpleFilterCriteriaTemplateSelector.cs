using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    public class SimpleFilterCriteriaTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EventLogTableTemplate { get; set; }
        public DataTemplate SyslogTableTemplate { get; set; }
        public DataTemplate TextLogTableTemplate { get; set; }
        public DataTemplate ListTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is EventLogTableCriteriaViewModel)
                return EventLogTableTemplate;

            if (item is SyslogTableCriteriaViewModel)
                return SyslogTableTemplate;

            if (item is TextLogTableCriteriaViewModel)
                return TextLogTableTemplate;

            // Checked last, so an item matching a table check above gets that table template even
            // if it also implements this interface.
            if (item is ISimpleFilterListCriteriaViewModel)
                return ListTemplate;

            // Any other item yields null, leaving WPF's default template.
            return null;
        }
    }
}
