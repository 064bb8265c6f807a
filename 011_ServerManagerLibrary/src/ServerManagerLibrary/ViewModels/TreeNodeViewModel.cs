using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A node of the console's explorer tree: a root (hosts, templates, ...), a group or an object.
    /// Selecting a node makes it the explorer's selected item; a leaf node opens its document.
    /// </summary>
    public abstract class TreeNodeViewModel : BaseViewModel
    {
        private bool isSelected;
        private bool isInRenameMode;
        private bool isChecked;

        protected TreeNodeViewModel(TreeNodeViewModel parent)
        {
            Parent = parent;
        }

        public TreeNodeViewModel Parent { get; }

        public ObservableCollection<TreeNodeViewModel> Children { get; } = new ObservableCollection<TreeNodeViewModel>();

        /// <summary>The name the tree shows.</summary>
        public abstract string Name { get; set; }

        /// <summary>The id of the stored model behind the node; 0 for a root, which stands for "no group".</summary>
        public abstract uint Id { get; }

        /// <summary>The root of the branch the node is in (HostsViewModel, TemplatesViewModel, ...).</summary>
        public TreeNodeViewModel Root => Parent == null ? this : Parent.Root;

        /// <summary>True for an object (host, template, ...): a double click opens its document.</summary>
        public virtual bool IsLastNode => false;

        /// <summary>The commands of the node's context menu.</summary>
        public virtual IEnumerable<MenuItemViewModel> MenuItemVMs => new MenuItemViewModel[0];

        public override bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                NotifyPropertyChanged();
                if (value && MainViewModel.Instance?.ExplorerViewModel != null)
                    MainViewModel.Instance.ExplorerViewModel.SelectedItem = this;
            }
        }

        public bool IsInRenameMode
        {
            get => isInRenameMode;
            set
            {
                isInRenameMode = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Ticked in a selection tree (browse the network, the directory, the logs).</summary>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The ticked nodes at or below this one.</summary>
        public List<TreeNodeViewModel> GetCheckedVMs() => GetCheckedVMs<TreeNodeViewModel>();

        /// <summary>The ticked nodes of type T at or below this one.</summary>
        public List<T> GetCheckedVMs<T>() where T : TreeNodeViewModel
        {
            var result = new List<T>();
            if (IsChecked && this is T self)
                result.Add(self);
            foreach (var child in Children)
                result.AddRange(child.GetCheckedVMs<T>());
            return result;
        }

        /// <summary>The nearest node of type T above this one (or this one).</summary>
        public T FindAncestor<T>() where T : TreeNodeViewModel
        {
            for (var node = this; node != null; node = node.Parent)
            {
                if (node is T found)
                    return found;
            }
            return null;
        }

        /// <summary>Runs one of the console's commands on this node.</summary>
        protected Task Run(System.Action<object> command)
        {
            command(this);
            return Task.CompletedTask;
        }

        /// <summary>Opens the node's document in the console.</summary>
        public virtual void ViewDetail()
        {
            MainViewModel.Instance.ViewDoc(this);
        }

        public override string ToString() => Name;
    }

    /// <summary>A command of a node's context menu: its header and what it runs.</summary>
    public class MenuItemViewModel
    {
        public MenuItemViewModel(string header, System.Func<Task> execute)
        {
            Header = header;
            Execute = execute;
        }

        public string Header { get; }

        public System.Func<Task> Execute { get; }

        /// <summary>The command a menu item binds to: runs Execute.</summary>
        public System.Windows.Input.ICommand Command => new AsyncCommand(Execute);
    }
}
