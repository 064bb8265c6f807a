/*
 * Reads a host's inventory from the service's hosts object and exposes it as a field list for the
 * view. Load starts LoadAsync without waiting; LoadAsync calls GetInventory with the host's id and
 * turns the result into fields. Assigning those fields raises the change notice that refreshes the
 * view.
 */
using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>A host's inventory (HostInventoryControl loads it): read from the hosts object once the tab is shown.</summary>
    public class HostInventoryTabViewModel : TabItemViewModel
    {
        private List<ModelFieldViewModel> fields = new List<ModelFieldViewModel>();

        public HostInventoryTabViewModel(HostModel model)
        {
            Model = model;
        }

        public HostModel Model { get; }

        /// <summary>What the inventory holds, as read.</summary>
        public List<ModelFieldViewModel> Fields
        {
            get => fields;
            private set
            {
                fields = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Load returns before the inventory arrives, so Fields stays empty until LoadAsync
        /// finishes.
        /// </summary>
        public override void Load() => LoadAsync().FireAndForget();

        public async System.Threading.Tasks.Task LoadAsync()
        {
            var inventory = await MainViewModel.Instance.InvokeAsync(HostsViewModel.OBJECT_ID, "GetInventory", Model.Id);
            // The single inventory goes in a one-element array so ModelFieldsTabViewModel builds
            // its fields; only those fields are kept.
            Fields = new ModelFieldsTabViewModel(Resources.HOST_INVENTORY, new[] { inventory }).Fields;
        }

        public override string ToString() => Resources.HOST_INVENTORY;
    }
}
