using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    public class DateRangeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LastXHoursTemplate { get; set; }

        public DataTemplate CustomTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Custom ranges are checked first; an unknown item gets null and the default template.
            if (item is CustomDateRangeViewModel)
                return CustomTemplate;
            else if ( item is LastXHoursViewModel)
                return LastXHoursTemplate;
            else
                return null;
        }
    }
}
