using System.Collections;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Makes a filter from log entries picked in a viewer: the user names it, and the entries it
    /// came from are written into its description.
    /// </summary>
    public class FilterSelectedEntriesViewModel : BaseViewModel
    {
        public FilterSelectedEntriesViewModel(object sender)
        {
            Entries = sender is IEnumerable items && !(sender is string) ? items.Cast<object>().ToArray() : new[] { sender };
        }

        public object[] Entries { get; }

        public string Name { get; set; }

        public string Error { get; private set; }

        public bool Validate()
        {
            Error = string.IsNullOrWhiteSpace(Name) ? Resources.VALIDATION_ERROR_NAME : null;
            NotifyPropertyChanged(nameof(Error));
            return Error == null;
        }

        /// <summary>Stores the filter through the service and returns its explorer node.</summary>
        public async Task<FilterViewModel> Save()
        {
            var model = new FilterModel { Name = Name, Description = string.Join("\r\n", Entries.Where(e => e != null)) };
            model = await MainViewModel.Instance.CreateModel(model);
            return new FilterViewModel(MainViewModel.Instance.FilterVMs, model, true);
        }
    }
}
