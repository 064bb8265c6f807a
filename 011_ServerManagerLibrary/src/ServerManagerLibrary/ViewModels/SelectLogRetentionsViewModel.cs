using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Picks the retention templates of a consolidation (SelectRetentionsControl): the ones picked, in the order they
    /// apply, kept as ids in the consolidation's model; the drop-down offers the retention templates of the explorer.
    /// </summary>
    public class SelectLogRetentionsViewModel : SelectObjectsViewModel<TemplateViewModel>
    {
        private TemplateViewModel selectedItem;

        public SelectLogRetentionsViewModel() : this(new FkIdsModel()) { }

        public SelectLogRetentionsViewModel(FkIdsModel model) : base(ExplorerObjectTypes.Template, true)
        {
            Model = model;
            foreach (var id in model.Ids)
            {
                var vm = ObjectVMs.FirstOrDefault(t => t.Id == id);
                if (vm != null)
                    ItemVMs.Add(vm);
            }
            EditCommand = new AsyncCommand<TreeNodeViewModel>(node =>
            {
                Commands.ConfigureTemplate?.Invoke(node);
                return Task.CompletedTask;
            });
            RemoveCommand = new AsyncCommand<object>(sender =>
            {
                if (SelectedItem != null)
                {
                    ItemVMs.Remove(SelectedItem);
                    SelectedItem = ItemVMs.FirstOrDefault();
                    Changed();
                }
                return Task.CompletedTask;
            });
        }

        /// <summary>The ids of the retention templates picked, in order.</summary>
        public FkIdsModel Model { get; }

        public ObservableCollection<TemplateViewModel> ItemVMs { get; } = new ObservableCollection<TemplateViewModel>();

        public TemplateViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Opens the template's properties.</summary>
        public ICommand EditCommand { get; }

        /// <summary>Takes the selected template off the list.</summary>
        public ICommand RemoveCommand { get; }

        /// <summary>Adds a retention template picked in the drop-down; false when the node is not one or is already there.</summary>
        public bool Add(TreeNodeViewModel node)
        {
            if (!(node is TemplateViewModel template) || template.Model.Type != TemplateTypes.Retention || ItemVMs.Any(t => t.Id == template.Id))
                return false;
            ItemVMs.Add(template);
            SelectedItem = template;
            Changed();
            return true;
        }

        public void MoveUp(TemplateViewModel vm) => Move(vm, ItemVMs.IndexOf(vm) - 1);

        public void MoveDown(TemplateViewModel vm) => Move(vm, ItemVMs.IndexOf(vm) + 1);

        public void MoveToTop(TemplateViewModel vm) => Move(vm, 0);

        public void MoveToBottom(TemplateViewModel vm) => Move(vm, ItemVMs.Count - 1);

        private void Move(TemplateViewModel vm, int index)
        {
            int from = ItemVMs.IndexOf(vm);
            if (from < 0 || index < 0 || index >= ItemVMs.Count || index == from)
                return;
            ItemVMs.Move(from, index);
            Changed();
        }

        private void Changed()
        {
            Model.Clear();
            foreach (var vm in ItemVMs)
                Model.AddId(vm.Id);
        }
    }
}
