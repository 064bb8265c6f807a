using ServerManagerLibrary;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    public class DashboardTemplateSelector : DataTemplateSelector
    {
        public DataTemplate GeneralTemplate { get; set; }
        public DataTemplate LogTemplate { get; set; }
        public DataTemplate HostInventoryTemplate { get; set; }
        public DataTemplate PrimaryLogRepositorySummaryTemplate { get; set; }

        /// <summary>
        /// Picks the tab template from the view model's runtime type, checked in this order.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is DashboardGeneralTabViewModel)
                return GeneralTemplate;
            if (item is HostLogSummaryTabViewModel)
                return LogTemplate;
            if (item is DashboardHostInventoryTabViewModel)
                return HostInventoryTemplate;
            if (item is DashboardLogRepositorySummaryTabViewModel)
                return PrimaryLogRepositorySummaryTemplate;
            // Any other type returns null and falls back to the default WPF template lookup.
            return null;
        }
    }
}
