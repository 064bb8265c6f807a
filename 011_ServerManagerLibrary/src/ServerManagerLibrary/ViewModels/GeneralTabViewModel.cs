using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The general tab of the objects being edited together (templates, reports).</summary>
    public class GeneralTabViewModel : BaseViewModel
    {
        /// <summary>The service's monitors object, which lists the users an audit can be assigned to.</summary>
        public const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";

        public GeneralTabViewModel(IEnumerable<BaseExecutableModel> models)
        {
            Models = new List<BaseExecutableModel>(models);
        }

        public List<BaseExecutableModel> Models { get; }

        /// <summary>The users of the service's domain (or machine) an audit can be assigned to.</summary>
        public ObservableCollection<string> AvailableUsers { get; } = new ObservableCollection<string>();

        /// <summary>The user the objects are assigned to; empty when they differ.</summary>
        public string AssignedTo
        {
            get
            {
                var assigned = Models.Select(m => m.AssignedTo).Distinct().ToList();
                return assigned.Count == 1 ? assigned[0] : string.Empty;
            }
            set
            {
                foreach (var model in Models)
                    model.AssignedTo = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Reads the users again from the service's monitors object.</summary>
        public async Task RefreshAvailableUsersAsync()
        {
            var users = (string[])await MainViewModel.Instance.InvokeAsync(MONITORS_OBJECT_ID, "GetActiveDirectoryUsers") ?? new string[0];
            AvailableUsers.Clear();
            foreach (var user in users)
                AvailableUsers.Add(user);
        }
    }
}
