using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// The explorer's tree: a TreeView whose selection reaches the node view models, so the
    /// explorer's SelectedItem follows what the user clicks.
    /// </summary>
    public class TreeViewEx : TreeView
    {
        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            if (e.NewValue is TreeNodeViewModel node && !node.IsSelected)
                node.IsSelected = true;
        }
    }
}
