using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Picks objects of one kind (T: hosts, templates, reports, groups, ...) from those the explorer
    /// shows: each once, ticked to pick it. Select takes the ticked ones.
    /// </summary>
    public class SelectObjectsViewModel<T> : BaseViewModel, ISelectObjectsViewModel where T : TreeNodeViewModel
    {
        public SelectObjectsViewModel(ExplorerObjectTypes type, bool multiSelect)
        {
            Type = type;
            MultiSelect = multiSelect;
            ObjectVMs = MainViewModel.Instance.ExplorerNodes.OfType<T>()
                .GroupBy(vm => vm.Id).Select(g => g.First())
                .OrderBy(vm => vm.Name).ToList();
        }

        /// <summary>Templates of a sub type (consolidation, retention, ...) to pick from.</summary>
        public SelectObjectsViewModel(TemplateSubTypes subType) : this(ExplorerObjectTypes.Template, true)
        {
            SubType = subType;
        }

        public ExplorerObjectTypes Type { get; }

        public TemplateSubTypes? SubType { get; }

        public bool MultiSelect { get; }

        public List<T> ObjectVMs { get; }

        public List<T> SelectedObjectVMs { get; private set; } = new List<T>();

        public void Select()
        {
            SelectedObjectVMs = ObjectVMs.Where(vm => vm.IsChecked).ToList();
            if (SelectedObjectVMs.Count == 0)
                throw new System.ArgumentException(Resources.SELECT_NO_ITEMS_SELECTED);
            if (!MultiSelect && SelectedObjectVMs.Count > 1)
                SelectedObjectVMs = SelectedObjectVMs.Take(1).ToList();
        }
    }
}
