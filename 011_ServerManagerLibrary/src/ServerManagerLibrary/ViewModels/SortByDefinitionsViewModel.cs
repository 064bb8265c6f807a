/*
 * Edits a table's sort columns in place: each column model gets an item view model, and when
 * Changed runs the list is refilled with the items' models in their current order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>The columns a table is sorted by, first to last (a list of ColumnDescriptionEx, as DataTableEx.SortByColumns holds them).</summary>
    public class SortByDefinitionsViewModel : ListViewModel<SortByViewModel>
    {
        public SortByDefinitionsViewModel(List<ColumnDescriptionEx> models)
        {
            // The caller's list is kept, not copied, so its owner sees each edit.
            Models = models;
            foreach (var model in models)
                ItemVMs.Add(new SortByViewModel(model));
        }

        public List<ColumnDescriptionEx> Models { get; }

        /// <summary>
        /// A newly added row sorts ascending.
        /// </summary>
        protected override SortByViewModel CreateItem() => new SortByViewModel(new ColumnDescriptionEx { SortDirection = ListSortDirection.Ascending });

        protected override void Changed()
        {
            var models = ItemVMs.Select(vm => vm.Model).ToList();
            Models.Clear();
            Models.AddRange(models);
        }
    }
}
