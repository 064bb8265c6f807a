using System.Windows.Controls;
using System.Windows;
using ServerManagerLibrary;
using System.Windows.Input;

namespace ServerManager
{
    /// <summary>
    /// Stack panel that marks its view model as selected when any child gets keyboard focus.
    /// </summary>
    public class SelectableStackPanel : StackPanel
    {
        public SelectableStackPanel()
        {
            Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Only children present at load are hooked; children added later do not mark the item
            // selected.
            foreach (var child in Children)
            {
                (child as UIElement).PreviewGotKeyboardFocus += Child_PreviewGotKeyboardFocus;
            }
        }

        private void Child_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only a BaseViewModel data context is marked; other contexts are ignored.
            if (DataContext is BaseViewModel vm)
            {
                vm.IsSelected = true;
            }
        }
    }
}
