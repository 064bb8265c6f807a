using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Assigns objects to a group (Edit, Assign Objects to Group): the objects the explorer holds,
    /// ticked to pick them, and the group of their kind they go to (linked: they keep their other
    /// groups).
    /// </summary>
    public class AssignmentViewModel : BaseViewModel
    {
        public List<TreeNodeViewModel> ObjectVMs { get; } = MainViewModel.Instance.ExplorerNodes
            .Where(n => n is IObjectViewModel).GroupBy(n => (n.Root, n.Id)).Select(g => g.First()).ToList();

        public List<GroupViewModel> GroupVMs { get; } = MainViewModel.Instance.ExplorerNodes.OfType<GroupViewModel>().ToList();

        public GroupViewModel SelectedGroup { get; set; }

        /// <summary>Assigns each ticked object of the group's kind to the group.</summary>
        public async Task Assign()
        {
            if (SelectedGroup == null)
                throw new System.ArgumentException(Resources.SELECT_NO_ITEM_SELECTED);
            var root = (IObjectViewModels)SelectedGroup.Root;
            foreach (var vm in ObjectVMs.Where(o => o.IsChecked && o.Root == SelectedGroup.Root))
                await MainViewModel.Instance.InvokeAsync(root.ObjectId, "AssignToGroup", vm.Id, SelectedGroup.Id, true);
            await MainViewModel.Instance.LoadExplorerAsync();
        }
    }
}
