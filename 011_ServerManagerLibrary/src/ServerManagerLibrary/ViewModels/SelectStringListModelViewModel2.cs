using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A list of texts (a ListModel of string) edited in ListComboBoxControl: the text typed or picked from the offered
    /// ones (Item) is added once; the list is written back to the model on every change.
    /// </summary>
    public class SelectStringListModelViewModel2 : ListViewModel<StringListItemViewModel>
    {
        public SelectStringListModelViewModel2(ListModel<string> model, IEnumerable<string> availableItems)
        {
            Model = model;
            AvailableItems = availableItems?.ToList() ?? new List<string>();
            foreach (var value in model.Items)
                ItemVMs.Add(new StringListItemViewModel(value));
        }

        public ListModel<string> Model { get; }

        /// <summary>The texts the drop-down offers.</summary>
        public List<string> AvailableItems { get; }

        /// <summary>The text to add.</summary>
        public string Item { get; set; }

        protected override StringListItemViewModel CreateItem()
        {
            var value = Item?.Trim();
            if (string.IsNullOrEmpty(value) || ItemVMs.Any(i => i.Value == value))
                return null;
            Item = null;
            NotifyPropertyChanged(nameof(Item));
            return new StringListItemViewModel(value);
        }

        protected override void Changed()
        {
            Model.Items = ItemVMs.Select(i => i.Value).ToList();
        }
    }
}
