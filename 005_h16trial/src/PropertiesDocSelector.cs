using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Maps each properties document view model to the DataTemplate held in the matching property.
    /// A property left unset yields null for its type.
    /// </summary>
    public class PropertiesDocSelector : DataTemplateSelector
    {
        public DataTemplate TabItemsControl { get; set; }
        public DataTemplate EmailProperties { get; set; }
        public DataTemplate MiscProperties { get; set; }
        public DataTemplate WebProxyProperties { get; set; }
        public DataTemplate SecurityProperties { get; set; }
        public DataTemplate DirectoryServiceProperties { get; set; }
        public DataTemplate KeyValueProperties { get; set; }
        public DataTemplate HostProperties { get; set; }
        public DataTemplate NewTemplateProperties { get; set; }
        public DataTemplate TemplateProperties { get; set; }
        public DataTemplate NewReportProperties { get; set; }
        public DataTemplate ReportProperties { get; set; }
        public DataTemplate FilterProperties { get; set; }
        public DataTemplate ActionProperties { get; set; }
        public DataTemplate ScheduleProperties { get; set; }
        public DataTemplate DataProviderProperties { get; set; }
        public DataTemplate BatchEnabledProperties { get; set; }
        public DataTemplate BatchHostProperties { get; set; }
        public DataTemplate BatchTemplateProperties { get; set; }
        public DataTemplate MonitorHierarchyGroupProperties { get; set; }

        /// <summary>
        /// Checks run top to bottom and the first match wins. A view model that derives from
        /// another listed type must be tested before its base type.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is HostPropertiesDocViewModel) { return HostProperties; }
            if (item is EmailPropertiesDocViewModel) { return EmailProperties; }
            if (item is MiscPropertiesDocViewModel) { return MiscProperties; }
            if (item is WebProxyPropertiesDocViewModel) { return WebProxyProperties; }
            if (item is SecurityPropertiesDocViewModel) { return SecurityProperties; }
            if (item is DirectoryServicePropertiesDocViewModel) { return DirectoryServiceProperties; }
            if (item is KeyValuePropertiesDocViewModel) { return KeyValueProperties; }
            // Templates and reports pick a separate template for new items. IsNew is read on every
            // call, so the choice follows the item's current state.
            TemplatePropertiesDocViewModel tpvm = item as TemplatePropertiesDocViewModel;
            if (tpvm != null) { return tpvm.IsNew ? NewTemplateProperties : TemplateProperties; }
            ReportPropertiesDocViewModel rpvm = item as ReportPropertiesDocViewModel;
            if (rpvm != null) { return rpvm.IsNew ? NewReportProperties : ReportProperties; }
            if (item is PropertiesTabsDocViewModel) { return TabItemsControl; }
            if (item is FilterPropertiesDocViewModel) { return FilterProperties; }
            if (item is ActionPropertiesDocViewModel) { return ActionProperties; }
            if (item is SchedulePropertiesDocViewModel) { return ScheduleProperties; }
            if (item is DataProviderPropertiesDocViewModel) { return DataProviderProperties; }
            if (item is BatchEnabledPropertiesDocViewModel) { return BatchEnabledProperties; }
            if (item is BatchHostPropertiesDocViewModel) { return BatchHostProperties; }
            if (item is BatchTemplateDocViewModel) { return BatchTemplateProperties; }
            if (item is MonitorHierarchyPropertiesDocViewModel) { return MonitorHierarchyGroupProperties; }

            // Any type not listed here returns null, so WPF gets no selected template for it.
            return null;
        }
    }
}
