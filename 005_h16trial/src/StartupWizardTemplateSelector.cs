using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Picks the wizard page template from the type of the page view model.
    /// </summary>
    public class StartupWizardTemplateSelector : DataTemplateSelector
    {
        public DataTemplate WelcomeTemplate { get; set; }
        public DataTemplate ServiceTemplate { get; set; }
        public DataTemplate EmailTemplate { get; set; }
        public DataTemplate DataProviderTemplate { get; set; }
        public DataTemplate DataProviderArchiveTemplate { get; set; }
        public DataTemplate DownloadTemplate { get; set; }
        public DataTemplate CompleteTemplate { get; set; }

        /// <summary>
        /// Checks run in order and stop at the first type match. An unknown or null item returns
        /// null, which leaves WPF to fall back to its default content presentation.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is WelcomePageViewModel)
            {
                return WelcomeTemplate;
            }
            if (item is ServicePageViewModel)
            {
                return ServiceTemplate;
            }
            if (item is EmailPageViewModel)
            {
                return EmailTemplate;
            }
            if (item is DataProviderPageViewModel)
            {
                return DataProviderTemplate;
            }
            if (item is DataProviderArchivePageViewModel)
            {
                return DataProviderArchiveTemplate;
            }
            if (item is DownloadPageViewModel)
            {
                return DownloadTemplate;
            }
            if (item is CompletePageViewModel)
            {
                return CompleteTemplate;
            }
            return null;
        }
    }
}
