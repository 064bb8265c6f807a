using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>The progress lines a test or a command sends back, shown as a list.</summary>
    public class BaseVerboseViewModel : BaseViewModel
    {
        public ObservableCollection<ServerLogEntryViewModel> Items { get; } = new ObservableCollection<ServerLogEntryViewModel>();

        public void Add(ServerLogEntryViewModel item)
        {
            Items.Add(item);
        }

        /// <summary>Empties the list before a new run; sender is who asks.</summary>
        public void Clear(object sender)
        {
            Items.Clear();
        }
    }
}
