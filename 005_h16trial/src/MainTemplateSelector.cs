using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
  public class MainTemplateSelector : DataTemplateSelector
  {
    public DataTemplate MainTemplate { get; set; }
    public DataTemplate LogonTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (item is MainViewModel) {
        return MainTemplate;
      } else if (item is LoginViewModel) {
        return LogonTemplate;
      }
      // Any item that is neither view model gets no template from this selector, so nothing is
      // shown for it.
      return null;
    }
  }
}
