using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    public class IpcConnectionSelector : DataTemplateSelector
    {
        public DataTemplate ClientConnectionTemplate { get; set; }

        public DataTemplate AzureClientConnectionTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Each connection view model type maps to its own template; any other item returns
            // null and falls back to default WPF rendering.
            if (item is ClientConnectionViewModel) return ClientConnectionTemplate;
            if (item is AzureClientConnectionViewModel) return AzureClientConnectionTemplate;

            return null;
        }
    }
}
