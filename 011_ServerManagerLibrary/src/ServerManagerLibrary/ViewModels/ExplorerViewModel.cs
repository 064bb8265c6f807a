using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The explorer tool pane: the roots of the tree (hosts, templates, reports, filters, actions,
    /// schedules, data providers, directory services), which MainViewModel fills from the service,
    /// and the node selected in it.
    /// </summary>
    public class ExplorerViewModel : ToolItemViewModel
    {
        private TreeNodeViewModel selectedItem;

        public ExplorerViewModel() : base(Resources.EXPLORER)
        {
        }

        public ObservableCollection<TreeNodeViewModel> Children { get; } = new ObservableCollection<TreeNodeViewModel>();

        /// <summary>The node selected last; the one selected before is no longer selected, so a click on it selects it again.</summary>
        public TreeNodeViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                if (selectedItem != null && selectedItem != value)
                    selectedItem.IsSelected = false;
                selectedItem = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Selects the next visible node after the selected one whose name starts with the text
        /// (typing in the tree); false when none does.
        /// </summary>
        public bool FindNext(string text)
        {
            var nodes = Visible(Children).ToList();
            var start = SelectedItem == null ? -1 : nodes.IndexOf(SelectedItem);
            for (var i = 1; i <= nodes.Count; i++)
            {
                var node = nodes[(start + i) % nodes.Count];
                if (node.Name != null && node.Name.StartsWith(text, StringComparison.CurrentCultureIgnoreCase))
                {
                    node.IsSelected = true;
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<TreeNodeViewModel> Visible(IEnumerable<TreeNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;
                if (node.IsExpanded)
                {
                    foreach (var child in Visible(node.Children))
                        yield return child;
                }
            }
        }
    }
}
