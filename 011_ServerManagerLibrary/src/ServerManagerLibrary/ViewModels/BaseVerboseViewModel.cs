using System;
using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>The progress lines a test or a command sends back, shown as a list.</summary>
    public class BaseVerboseViewModel : BaseViewModel
    {
        private ServerLogEntryViewModel selectedItem;

        public ObservableCollection<ServerLogEntryViewModel> ItemVMs { get; } = new ObservableCollection<ServerLogEntryViewModel>();

        /// <summary>The line the user picked; the list stops scrolling to new lines for a while after that.</summary>
        public ServerLogEntryViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                ItemLastSelectedAt = DateTime.Now;
                NotifyPropertyChanged();
            }
        }

        /// <summary>When the user last picked a line (zero ticks: never).</summary>
        public DateTime ItemLastSelectedAt { get; set; }

        public bool EnableOutputCopy => ItemVMs.Count > 0;

        public void Add(ServerLogEntryViewModel item)
        {
            ItemVMs.Add(item);
            NotifyPropertyChanged(nameof(EnableOutputCopy));
        }

        /// <summary>Empties the list before a new run; sender is who asks.</summary>
        public void Clear(object sender)
        {
            ItemVMs.Clear();
            NotifyPropertyChanged(nameof(EnableOutputCopy));
        }
    }
}
