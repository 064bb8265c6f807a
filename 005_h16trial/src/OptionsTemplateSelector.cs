using ServerManagerLibrary;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Picks the options page template from the type of the tab's view model.
    /// </summary>
    public class OptionsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EmailPropertiesTemplate { get; set; }
        public DataTemplate SecurityPropertiesTemplate { get; set; }
        public DataTemplate AutoUpdateTemplate { get; set; }
        public DataTemplate WebProxyTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is EmailPropertiesTabItemViewModel)
            {
                return EmailPropertiesTemplate;
            }
            if (item is SecurityPropertiesTabItemViewModel)
            {
                return SecurityPropertiesTemplate;
            }
            // The misc properties page uses the auto-update template.
            if (item is MiscPropertiesTabItemViewModel)
            {
                return AutoUpdateTemplate;
            }
            if (item is WebProxyTabItemViewModel)
            {
                return WebProxyTemplate;
            }
            // Any other item type gets no template from this selector.
            return null;
        }
    }
}
