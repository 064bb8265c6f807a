using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    public class LogonMonitorLevelTemplateSelector : DataTemplateSelector
    {
        #region variables
        #endregion

        #region properties
        public DataTemplate SuccessLogonsOptionsContentTemplate { get; set; }
        public DataTemplate FailedLogonsOptionsContentTemplate { get; set; }
        #endregion


        #region constructors
        #endregion

        #region methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Picks the options panel by the runtime type of the bound item; each template is set
            // from markup and may be null if not assigned.
            if (item is SuccessLogonMonitorViewModel)
            {
                return SuccessLogonsOptionsContentTemplate;
            }
            else if (item is FailedLogonMonitorViewModel)
            {
                return FailedLogonsOptionsContentTemplate;
            }
            // Any other item, including null, gets no template, leaving WPF to its default
            // presentation.
            return null;
        }
        #endregion
    }
}
