using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The service's key values (SelectKeyValueWindow): the ones the explorer read, edited as a list; SaveAsync creates the
    /// new ones, updates the changed ones and deletes the removed ones through the key values object, then reads the
    /// explorer again.
    /// </summary>
    public class SelectKeyValueViewModel : ListViewModel<KeyValueViewModel>
    {
        private readonly List<uint> loadedIds;

        public SelectKeyValueViewModel()
        {
            foreach (var model in MainViewModel.Instance.KeyValueVMs.Models.OrderBy(m => m.Name))
                ItemVMs.Add(new KeyValueViewModel(this, new KeyValueModel(model)));
            loadedIds = ItemVMs.Select(i => i.Model.Id).ToList();
        }

        public void AddItem(KeyValueViewModel item)
        {
            ItemVMs.Add(item);
            SelectedItem = item;
        }

        /// <summary>A new key, KEY1, KEY2, ..., that neither the service nor the list has yet.</summary>
        protected override KeyValueViewModel CreateItem()
        {
            int n = 1;
            while (ItemVMs.Any(i => string.Equals(i.Name, "KEY" + n, StringComparison.OrdinalIgnoreCase)) || KeyValueDictionary.Get("KEY" + n) != null)
                n++;
            return new KeyValueViewModel(this, new KeyValueModel { Name = "KEY" + n, Value = string.Empty });
        }

        /// <summary>The list is written to the service by SaveAsync.</summary>
        protected override void Changed() => NotifyPropertyChanged(nameof(ItemVMs));

        /// <summary>Every key needs a name, and no two keys the same one (case ignored).</summary>
        public bool Validate()
        {
            return ItemVMs.All(i => !string.IsNullOrWhiteSpace(i.Name))
                && ItemVMs.GroupBy(i => i.Name.Trim(), StringComparer.OrdinalIgnoreCase).All(g => g.Count() == 1);
        }

        public async Task SaveAsync()
        {
            if (!Validate())
                throw new ArgumentException(Resources.VALIDATION_ERRORS);
            foreach (var id in loadedIds.Where(id => ItemVMs.All(i => i.Model.Id != id)).ToList())
            {
                await MainViewModel.Instance.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Delete", id);
                loadedIds.Remove(id);
            }
            foreach (var item in ItemVMs)
            {
                if (item.Model.Id == 0)
                {
                    var created = (KeyValueModel)await MainViewModel.Instance.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Create", item.Model);
                    item.Model.Id = created.Id;
                    loadedIds.Add(created.Id);
                }
                else if (item.Model.IsDirty)
                {
                    await MainViewModel.Instance.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Update", item.Model);
                }
                item.Model.IsDirty = false;
            }
            await MainViewModel.Instance.LoadExplorerAsync();
        }
    }
}
