/*
 * Mirrors a DayTimeXModel's exclusion items as ExclusionViewModels and keeps the view list and the
 * model's list in step when an item is added, marking the model dirty.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>The days and times a schedule does not run (DayTimeXModel).</summary>
    public class DayTimeExclusionsViewModel : BaseViewModel
    {
        public DayTimeExclusionsViewModel(DayTimeXModel model)
        {
            Model = model;
            foreach (var item in model.Items)
                Items.Add(new ExclusionViewModel(this, item));
        }

        public DayTimeXModel Model { get; }

        public ObservableCollection<ExclusionViewModel> Items { get; } = new ObservableCollection<ExclusionViewModel>();

        /// <summary>Adds the exclusion, replacing one of the same day and times.</summary>
        public void AddItem(ExclusionViewModel vm)
        {
            // A duplicate must match on day, start ticks and end ticks together: the same day at
            // 09:00 to 17:00 added twice leaves one entry, the newer one.
            var same = Items.FirstOrDefault(i => i.Model.Day == vm.Model.Day && i.Model.StartTicks == vm.Model.StartTicks && i.Model.EndTicks == vm.Model.EndTicks);
            if (same != null)
            {
                Items.Remove(same);
                // The old item leaves both lists, so Items and Model.Items keep the same count.
                Model.Items.Remove(same.Model);
            }
            Items.Add(vm);
            Model.Items.Add(vm.Model);
            Model.IsDirty = true;
        }
    }
}
